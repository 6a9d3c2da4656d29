// Stand-in for the licence server that src/LicenseClient.cs calls (see README.md).
// Usage: dotnet run --project stubs/LicenseServer [http://localhost:<port>]
using SwiftPack.LicenseServer;

string url = args.Length > 0 ? args[0] : RefusingLicenseServer.DefaultUrl;
if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
{
    Console.Error.WriteLine("The URL must be a loopback address, such as " + RefusingLicenseServer.DefaultUrl);
    return 1;
}
using var server = new RefusingLicenseServer(url);
Console.WriteLine($"Licence server stand-in listening on {url}: it refuses every request. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
