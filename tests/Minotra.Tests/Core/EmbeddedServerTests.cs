/*
 * Runs the embedded telemetry server end to end over real loopback HTTP, with a hub behind it that
 * is fed by a replay fixture. An HttpClient then checks the read routes, the event stream, extra
 * routes and the raw layout routes, and checks that calls, connect and disconnect need the
 * X-Strategy-Token header. A second test holds a port open and expects the server to move to a
 * higher one. Each test builds its own hub and server and disposes them through using, so the
 * tests share no state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Stubs.LicenceServer;
using Telemetry.Core.Hub;
using Telemetry.Core.Server;
using Xunit;

namespace Minotra.Tests.Core;

public class EmbeddedServerTests
{
    /// <summary>
    /// Builds a POST with an optional JSON body. A null token sends no header at all, which is how
    /// the unauthorised path is tested.
    /// </summary>
    static HttpRequestMessage Post(string path, string? token, object? body = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (token is not null) req.Headers.Add("X-Strategy-Token", token);
        return req;
    }

    [Fact]
    public async Task Server_on_loopback_answers_the_api_over_a_replay()
    {
        // AutoDetect is off, so the hub only connects where the test tells it to.
        using var hub = new AppTelemetryHub { AutoDetect = false };
        hub.Start();
        Assert.True(hub.Connect("replay", ReplayHubTests.SyntheticFixture(faster: 2)).ok);
        await using var server = new EmbeddedTelemetryServer(hub) { RemoteCallToken = "secret" };
        server.RegisterGet("/api/extra", () => Results.Json(new { extra = 1 }));
        var calls = new List<(string, string)>();
        server.RemoteCallReceived += (kind, msg) => calls.Add((kind, msg));
        // The port is free when probed, then handed to StartAsync.
        int port = RefusingLicenceServer.FreePort();
        await server.StartAsync($"http://127.0.0.1:{port}");
        Assert.Equal($"http://127.0.0.1:{port}", server.Url);
        using var http = new HttpClient { BaseAddress = new Uri(server.Url) };

        var games = await http.GetFromJsonAsync<JsonElement>("/api/games");
        // The game list must start with acc and end with replay.
        Assert.Equal("acc", games[0].GetProperty("id").GetString());
        Assert.Equal("replay", games[games.GetArrayLength() - 1].GetProperty("id").GetString());

        // Waits for the replay's first snapshot, because status and read-once read from it.
        ReplayHubTests.WaitUntil(() => hub.Latest is not null);
        var status = await http.GetFromJsonAsync<JsonElement>("/api/status");
        Assert.True(status.GetProperty("connected").GetBoolean());
        Assert.Equal("replay", status.GetProperty("gameId").GetString());
        var once = await http.GetFromJsonAsync<JsonElement>("/api/read-once");
        Assert.Equal("barcelona", once.GetProperty("session").GetProperty("trackName").GetString());

        using (var sse = new StreamReader(await http.GetStreamAsync("/api/stream")))
        {
            // The latest snapshot, then a published one; events end with a blank line.
            for (int i = 0; i < 2; i++)
            {
                Assert.StartsWith("data: {\"gameId\":\"replay\"", await sse.ReadLineAsync());
                Assert.Equal("", await sse.ReadLineAsync());
            }
            // This is checked while the stream is still open, so exactly one subscriber is
            // expected.
            Assert.Equal(1, hub.SubscriberCount);
        }

        // A registered "/api/..." route is served once, not under a doubled prefix.
        Assert.Equal(1, (await http.GetFromJsonAsync<JsonElement>("/api/extra")).GetProperty("extra").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/api/extra")).StatusCode);

        // Raw layouts and their coverage need no running game.
        var physics = (await http.GetFromJsonAsync<JsonElement>("/api/raw/assettocorsac/fields")).GetProperty("physics");
        Assert.Equal("0x1C", physics.EnumerateArray().Single(f => f.GetProperty("name").GetString() == "SpeedKmh").GetProperty("offsetHex").GetString());
        var coverage = await http.GetFromJsonAsync<JsonElement>("/api/raw/acc/coverage");
        // Coverage must be partial: at least one raw field mapped and at least one left unmapped.
        Assert.InRange(coverage.GetProperty("mappedInMainApp").GetInt32(), 1, coverage.GetProperty("totalRaw").GetInt32() - 1);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("/api/raw/nosuchgame/fields")).StatusCode);

        // The padded message checks that the server trims it before raising RemoteCallReceived.
        var call = new { kind = "box", message = "  Box this lap  " };
        // A missing token and a wrong token both get 401, and neither reaches the handler. The
        // call list therefore holds only the one call made with the matching token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Post("/api/call", null, call))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Post("/api/call", "wrong", call))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(Post("/api/call", "secret", call))).StatusCode);
        Assert.Equal([("box", "Box this lap")], calls);

        // A refused disconnect must leave the hub connected.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Post("/api/disconnect", null))).StatusCode);
        Assert.True(hub.IsConnected);
        var off = await (await http.SendAsync(Post("/api/disconnect", "secret"))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(off.GetProperty("success").GetBoolean());
        Assert.False(hub.IsConnected);
        // No game runs here: the connect is tried and refused with the hub's message.
        var on = await (await http.SendAsync(Post("/api/connect/assettocorsac", "secret"))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(on.GetProperty("success").GetBoolean());
        Assert.Equal("Cannot connect. Is the game running?", on.GetProperty("message").GetString());

        await server.StopAsync();
        Assert.False(server.IsRunning);
    }

    [Fact]
    public async Task A_busy_port_moves_the_server_to_the_next_one()
    {
        using var hub = new AppTelemetryHub { AutoDetect = false };
        // The blocker holds the port, so StartAsync has to move on. Only a higher port is
        // asserted, not exactly busy + 1.
        var blocker = new TcpListener(IPAddress.Loopback, RefusingLicenceServer.FreePort());
        blocker.Start();
        try
        {
            int busy = ((IPEndPoint)blocker.LocalEndpoint).Port;
            await using var server = new EmbeddedTelemetryServer(hub);
            await server.StartAsync($"http://127.0.0.1:{busy}");
            Assert.NotEqual(busy, new Uri(server.Url).Port);
            Assert.True(new Uri(server.Url).Port > busy);
            using var http = new HttpClient();
            var status = await http.GetFromJsonAsync<JsonElement>(server.Url + "/api/status");
            // This hub was never started or connected, so the status reports disconnected.
            Assert.False(status.GetProperty("connected").GetBoolean());
        }
        finally { blocker.Stop(); }
    }
}
