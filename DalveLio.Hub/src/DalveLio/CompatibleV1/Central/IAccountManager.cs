namespace DalveLio.CompatibleV1.Central
{
    /// <summary>
    /// The signed-in Ixtelin Central account. The hub registers it; no member is called yet.
    /// </summary>
    public interface IAccountManager
    {
    }
}
