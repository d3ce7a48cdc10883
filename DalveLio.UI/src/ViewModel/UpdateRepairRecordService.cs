/*
 * Keeps a dictionary of string keys to bool flags, created empty in the constructor, beside two
 * private properties that this class never reads.
 */
using DalveLio.Core.Models;
using DalveLio.UI.Model;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DalveLio.UI.ViewModel;

public class UpdateRepairRecordService
{
    private string AppInternalName { get; set; } = string.Empty;

    public UpdateRepairRecordService()
    {
        UpdateRepairRecord = new Dictionary<string, bool>();
    }

    public Dictionary<string, bool> UpdateRepairRecord { get; set; }

    private bool EverUpdateRepair { get; set; }
}
