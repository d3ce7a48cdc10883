using System;

namespace DalveLio.UI.Model;

/// <summary>
/// One selling point on the install page: an icon and its tagline. Either may be null.
/// </summary>
public class InstallPageSellPoint
{
    public Uri ImageSource { get; set; }
    public string Tagline { get; set; }
}
