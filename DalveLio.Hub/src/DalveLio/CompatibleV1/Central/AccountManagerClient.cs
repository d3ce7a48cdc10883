/*
 * Implements IAccountManager, which declares no members, so the class needs none.
 */
namespace DalveLio.CompatibleV1.Central
{
    public class AccountManagerClient : IAccountManager
    {
    }
}
