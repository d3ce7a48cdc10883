// Stand-in for the servers DalveLio talks to (analytics, catalogue, big-data token service, Kinesis).
// It serves what is in its data folder and records every request it gets; it is not the real
// service. Start: dotnet run --project stubs/ServerStandIn -- --urls http://127.0.0.1:PORT
using System.Threading.Tasks;

namespace ServerStandIn
{
    public static class Program
    {
        public static Task Main(string[] args)
        {
            return StandInServer.Build(args).RunAsync();
        }
    }
}
