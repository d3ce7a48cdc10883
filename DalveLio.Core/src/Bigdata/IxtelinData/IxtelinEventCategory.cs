namespace DalveLio.Core.Bigdata.IxtelinData
{
    /// <summary>
    /// The event category; sent by name.
    /// </summary>
    public enum IxtelinEventCategory
    {
        General,
        Admin,
        Download,
        Install,
        Uninstall,
        App,
        Promo,
        CrossPromote,
        LandingPage,
        UserAction,
        Launcher,
        OtherApp
    }
}
