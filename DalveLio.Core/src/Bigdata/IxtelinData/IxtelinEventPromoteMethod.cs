namespace DalveLio.Core.Bigdata.IxtelinData
{
    /// <summary>
    /// How the app came to be installed; sent by name as the DistributeType dimension.
    /// </summary>
    public enum IxtelinEventPromoteMethod
    {
        None,
        Active,
        Passive,
        DirectlyDownload,
        SilentDownload,
        PromoCard,
        PromoPopup,
        GeneralMethod2,
        IxtelinCentralManually,
        Ext_AppUpdate,
        Ext_ProgramUninstall
    }
}
