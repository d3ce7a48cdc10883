using System;
using System.Collections.Generic;

namespace DalveLio.UI.Toast;

/// <summary>
/// The toast settings keyed by the UI's toast types, which DalveLio.Core.Common.Config can't
/// hold. ToastNotificationHelper reads it as Config.
/// </summary>
public static class ToastConfig
{
    /// <summary>
    /// The logo of a toast type for an app (internal name in lower case), used when the toast is
    /// sent without a logo path. No app has one of its own yet.
    /// </summary>
    public static readonly Dictionary<Tuple<DalveLioToastType, string>, Uri> ToastAppLogoDict = new Dictionary<Tuple<DalveLioToastType, string>, Uri>();
}
