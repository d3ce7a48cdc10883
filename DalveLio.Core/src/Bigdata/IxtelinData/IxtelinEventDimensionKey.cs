namespace DalveLio.Core.Bigdata.IxtelinData
{
    /// <summary>
    /// The names of the extra event dimensions.
    /// </summary>
    public enum IxtelinEventDimensionKey
    {
        DistributeType,
        FromApp,
        ToApps,
        SocialPlatform,
        UninstallReason,
        UninstallReasonOptionDescription
    }
}
