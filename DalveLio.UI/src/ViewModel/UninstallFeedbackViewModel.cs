using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveLio.Core.Models;
using DalveLio.Hub;

namespace DalveLio.UI.ViewModel;

/// <summary>
/// The uninstall feedback popup: a reason and a description for the apps about to be
/// uninstalled. One instance serves every showing of the popup, so Start clears the last answer.
/// </summary>
public class UninstallFeedbackViewModel : ObservableObject
{
    private List<IxtelinServerApp> apps;
    private UninstallReason selectedReason;
    private string description;

    /// <summary>
    /// Every reason but None, which stands for no reason chosen.
    /// </summary>
    public List<UninstallReason> Reasons { get; } = Enum.GetValues<UninstallReason>().Where(x => x != UninstallReason.None).ToList();

    public UninstallReason SelectedReason
    {
        get => selectedReason;
        set => SetProperty(ref selectedReason, value);
    }

    public string Description
    {
        get => description;
        set => SetProperty(ref description, value);
    }

    /// <summary>
    /// The public names of the apps asked about, e.g. "Synapse, Chroma".
    /// </summary>
    public string AppPublicNames => apps == null ? null : string.Join(", ", apps.Select(x => x.Metadata?.AppPublicName));

    /// <summary>
    /// apps may be null (no app named): the popup then asks and caches nothing.
    /// </summary>
    public void Start(List<IxtelinServerApp> apps)
    {
        this.apps = apps;
        SelectedReason = UninstallReason.None;
        Description = null;
        OnPropertyChanged(nameof(AppPublicNames));
    }

    /// <summary>
    /// Caches the answer for each app under its lower-case internal name, the key the hub reads
    /// when the app's uninstall finishes and sends it with the uninstall event. No reason chosen
    /// caches a null reason.
    /// </summary>
    public void SaveUninstallReason()
    {
        if (apps == null)
        {
            return;
        }

        string reason = SelectedReason == UninstallReason.None ? null : SelectedReason.ToString();
        foreach (var app in apps)
        {
            BigDataHelper.SetUninstallReasonCache(app.AppInternalName.ToLower(), reason, Description);
        }
    }
}
