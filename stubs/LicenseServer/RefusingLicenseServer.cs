// Stand-in for the licence server that src/LicenseClient.cs calls (see README.md). It holds no
// accounts and grants no licence: every POST /api/<name> is refused with 403 and a JSON "message",
// login never gets a 200 and no token is ever issued.
using System.Net;
using System.Text;
using System.Text.Json;

namespace SwiftPack.LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    /// <summary>LicenseClient's default server address.</summary>
    public const string DefaultUrl = "http://localhost:5180";

    private readonly HttpListener _listener = new();

    /// <summary>Starts listening on the URL (a loopback address such as http://localhost:5180).</summary>
    public RefusingLicenseServer(string url)
    {
        _listener.Prefixes.Add(url.TrimEnd('/') + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }   // stopped
            try { Answer(ctx); } catch { }
        }
    }

    private static void Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
        bool api = ctx.Request.HttpMethod == "POST" && path.StartsWith("/api/") && path.Length > 5;
        string name = api ? path[5..] : path;
        ctx.Response.StatusCode = api ? (int)HttpStatusCode.Forbidden : (int)HttpStatusCode.NotFound;
        string message = api
            ? $"The licence server refused '{name}': this stand-in holds no accounts and grants no licence."
            : $"No such endpoint: {ctx.Request.HttpMethod} {path}";
        byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { message }));
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
