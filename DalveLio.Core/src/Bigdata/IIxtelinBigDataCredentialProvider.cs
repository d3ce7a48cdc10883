using System.Threading;
using System.Threading.Tasks;

namespace DalveLio.Core.Bigdata
{
    /// <summary>
    /// Supplies the short-lived stream credentials that <see cref="KinesisBigDataClient"/> puts records with.
    /// </summary>
    public interface IIxtelinBigDataCredentialProvider
    {
        Task<KinesisCredential> GetCredentialAsync(bool noAuth, string uuid, string userToken, CancellationToken cancelToken);
    }
}
