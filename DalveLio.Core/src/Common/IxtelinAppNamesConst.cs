namespace DalveLio.Core.Common
{
    /// <summary>
    /// Internal names of the apps the core treats apart (the stable and the beta channel).
    /// </summary>
    public static class IxtelinAppNamesConst
    {
        public const string Anne = "Anne";
        public const string AnneBeta = "AnneBeta";
        public const string Chroma = "Chroma";
        public const string ChromaBeta = "ChromaBeta";
    }
}
