namespace DalveLio.Core.Bigdata.IxtelinData
{
    /// <summary>
    /// The event action; sent by name.
    /// </summary>
    public enum IxtelinEventAction
    {
        /// <summary>
        /// Members are sent by name, so renaming one changes the value the stream receives.
        /// </summary>
        ViewImpression,
        Exchange,
        UninstallConfirmed,
        FileRetrieved,
        Start,
        Install,
        Finished,
        FailedInstall,
        DownloadPaused,
        PauseCancelDownload,
        AppInstalled,
        Launch,
        LearnMore,
        PipEntryClick,
        PopShow,
        PopClick,
        PopCancel
    }
}
