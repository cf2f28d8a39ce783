using System.Net;
using System.Net.Sockets;
using MelsaNia.Core;
using MelsaNia.Stubs;

namespace MelsaNia.Tests;

/// The stand-in API on a free port of this machine, and a folder for the stores.
public sealed class Stand : IDisposable
{
    public readonly ApiServer Server = new(FreePort());
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    public FileStore Store(string name = "settings.json") => new(Path.Combine(Folder, name));
    public MadApi Api(IStore store) => new(store, new HttpClient { BaseAddress = new Uri(Server.Address) });

    public async Task<MadApi> SignIn(IStore store, string email = "ann@example.com")
    {
        var api = Api(store);
        await api.Verify((await api.StartEmail(email)).Id, Server.Codes[email]);
        return api;
    }

    /// A port no earlier stand of this run had: HttpListener shares one socket a port within a process.
    static readonly HashSet<int> Used = [];
    static int FreePort()
    {
        while (true)
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so
            // ApiServer can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Test classes can build stands from several threads at once, so the set is locked.
            lock (Used) if (Used.Add(port)) return port;
        }
    }

    public void Dispose() { Server.Dispose(); Directory.Delete(Folder, true); }
}
