using System.Net;
using System.Net.Sockets;
using SwiftPack.LicenseServer;

namespace SwiftPack.Tests;

/// <summary>
/// Starts the licence server stand-in on a free loopback port and points LicenseClient at it
/// through license_client.json beside the test assembly, before LicenseClient first resolves
/// (and caches) its ServerUrl. One instance serves every test class in the "Licence server"
/// collection, since the cached URL holds for the whole test process.
/// </summary>
public sealed class LicenceServerFixture : IDisposable
{
    private readonly RefusingLicenseServer _server;

    /// <summary>The URL LicenseClient calls, without a trailing slash.</summary>
    public string Url { get; }

    public LicenceServerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = Url = $"http://localhost:{port}";
        _server = new RefusingLicenseServer(url);
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "license_client.json"), $"{{\"ServerUrl\":\"{url}/\"}}");
    }

    public void Dispose() => _server.Dispose();
}

[Xunit.CollectionDefinition("Licence server")]
public sealed class LicenceServerCollection : Xunit.ICollectionFixture<LicenceServerFixture> { }
