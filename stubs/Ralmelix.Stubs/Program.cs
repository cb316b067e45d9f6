// Stand-in for the two outside programs that Ralmelix talks to and that can't be had here:
// the VPN backend API (ApiStub) and the local Windows service that holds the tunnel (ServiceStub).
// Usage: Ralmelix.Stubs api <port> [country] [latestBuild]   |   Ralmelix.Stubs service <port> [logFolder]
namespace Ralmelix.Stubs;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[1], out int port))
        {
            Console.Error.WriteLine("usage: Ralmelix.Stubs api <port> [country] [latestBuild] | service <port> [logFolder]");
            return 2;
        }
        var rest = args.Skip(2).ToArray();
        switch (args[0])
        {
            case "api":
                using (var api = new ApiStub(port, rest.FirstOrDefault() ?? "US"))
                {
                    if (rest.Length > 1)
                        api.LatestBuild = int.Parse(rest[1]);
                    await api.RunUntilCancelled();
                }
                return 0;
            case "service":
                using (var service = new ServiceStub(port, rest.FirstOrDefault() ?? AppContext.BaseDirectory))
                    await service.RunUntilCancelled();
                return 0;
            default:
                Console.Error.WriteLine("unknown stand-in: " + args[0]);
                return 2;
        }
    }
}
