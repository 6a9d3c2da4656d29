using System.Net;
using System.Net.Sockets;
using SwiftPack.LicenseServer;

namespace SwiftPack.Tests;

/// <summary>
/// Starts the licence server stand-in on a free loopback port and points LicenseClient at it
/// through license_client.json beside the test assembly, before LicenseClient first resolves
/// (and caches) its ServerUrl.
/// </summary>
public sealed class LicenceServerFixture : IDisposable
{
    private readonly RefusingLicenseServer _server;

    public LicenceServerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = $"http://localhost:{port}";
        _server = new RefusingLicenseServer(url);
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "license_client.json"), $"{{\"ServerUrl\":\"{url}/\"}}");
    }

    public void Dispose() => _server.Dispose();
}
