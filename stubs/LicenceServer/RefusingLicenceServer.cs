// Stand-in for the licence server that Talredex.Licensing's LicenceClient calls (the real one can't
// be had here). It listens on 127.0.0.1 only and answers every request with a JSON refusal
// (HTTP 403): it never reports success and never issues a token, so nothing gets past the check.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs.LicenceServer;

/// <summary>A loopback HTTP server that refuses every licence request.</summary>
public sealed class RefusingLicenceServer : IDisposable
{
    private static readonly byte[] Refusal = Encoding.UTF8.GetBytes(
        "{\"ok\":false,\"error\":\"Refused: this licence server is a stand-in.\",\"code\":\"refused\"}");

    private readonly HttpListener _listener = new();
    private int _requests;

    /// <summary>Starts listening on a free port of 127.0.0.1.</summary>
    public RefusingLicenceServer()
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>The server's base address.</summary>
    public string Url { get; }

    /// <summary>How many requests it has answered.</summary>
    public int Requests => _requests;

    /// <summary>A loopback port that nothing listens on at the time of the call.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            Interlocked.Increment(ref _requests);
            ctx.Response.StatusCode = 403;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(Refusal);
            ctx.Response.Close();
        }
    }

    /// <summary>Stops the server.</summary>
    public void Dispose() => _listener.Close();
}
