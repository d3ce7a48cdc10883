/*
 * Cleanup entry point whose CleanAsync completes at once without doing anything.
 */
using System.Threading.Tasks;

namespace DalveLio.Hub
{
    public class DalveLioSpaceCleaner
    {
        public static async Task CleanAsync()
        {
            await Task.CompletedTask;
        }
    }
}
