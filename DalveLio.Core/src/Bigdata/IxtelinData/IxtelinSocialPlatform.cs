namespace DalveLio.Core.Bigdata.IxtelinData
{
    /// <summary>
    /// The social link a landing page click went to; None sends no SocialPlatform dimension.
    /// </summary>
    public enum IxtelinSocialPlatform
    {
        None,
        Unknown,
        Facebook,
        Instagram,
        Threads,
        Youtube,
        Tiktok,
        Twitch,
        Discord,
        Insider,
        X
    }
}
