/*
 * Hosts a local ASP.NET Core web app that serves the web UI's static files and exposes the
 * telemetry hub over HTTP under /api. StartAsync builds the app and tries ports upward from the
 * requested one until a bind succeeds, then MapEndpoints wires every route against the shared hub.
 * Read-only GET routes answer from the hub's latest snapshot, its broadcast state or the raw-data
 * and analyzer services taken from dependency injection. State-changing POST routes first pass
 * IsAuthorized, then call into the hub or its logger. Remote calls from the browser leave through
 * the RemoteCallReceived event, and StopAsync or DisposeAsync tear the app down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telemetry.Core.Hub;
using Telemetry.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Talredex.Telemetry.Hub;
using Talredex.Telemetry.Snapshot;

namespace Telemetry.Core.Server
{
    /// <summary>
    /// Embedded Kestrel server (default port 5200): serves the web UI from the wwwroot next to
    /// this assembly and exposes the telemetry hub as REST/SSE under /api.
    /// </summary>
    public sealed class EmbeddedTelemetryServer : IAsyncDisposable
    {
        /// <summary>
        /// Shared by every handler: connection control, snapshots, subscriptions, logging and
        /// recording all go through this one hub instance.
        /// </summary>
        private readonly AppTelemetryHub _hub;
        /// <summary>
        /// Non-null only between a successful StartAsync and the next StopAsync, so this flag
        /// follows the app's lifetime.
        /// </summary>
        public bool IsRunning => _app != null;
        /// <summary>
        /// Holds the address that actually bound, which can differ from the requested one when the
        /// port walk moved upward; it stays empty until the first successful start.
        /// </summary>
        public string Url { get; private set; } = "";
        private WebApplication? _app;

        public EmbeddedTelemetryServer(AppTelemetryHub hub) => _hub = hub;

        // Extra GET routes, mapped at their full pattern ("/api/...") when the server starts.
        private readonly List<(string Pattern, Delegate Handler)> _extraRoutes = new();
        /// <summary>
        /// Routes are only read inside MapEndpoints during StartAsync, so a route added while the
        /// server is running takes effect only after a stop and restart.
        /// </summary>
        public void RegisterGet(string pattern, Delegate handler)
        {
            // Locks the same list that MapEndpoints enumerates under lock, so a registration on
            // another thread cannot change the list while routes are being mapped.
            lock (_extraRoutes) _extraRoutes.Add((pattern, handler));
        }

        // Raised with (kind, message) when /api/call receives a valid payload.
        public event Action<string, string>? RemoteCallReceived;

        // When non-empty, the mutating endpoints require this value in the X-Strategy-Token header.
        public string? RemoteCallToken { get; set; }

        /// <summary>
        /// Guards the connect, disconnect, call, log and frame-recording POST routes; the GET
        /// routes never consult it.
        /// </summary>
        private bool IsAuthorized(HttpContext ctx)
        {
            // Reads the property once, so a token changed by another thread mid-check cannot give
            // a mixed result.
            var expected = RemoteCallToken;
            if (string.IsNullOrEmpty(expected)) return true; // no token configured -> open endpoint
            // Exact, case-sensitive match; a missing header becomes null and fails whenever a
            // token is set.
            return string.Equals((string?)ctx.Request.Headers["X-Strategy-Token"], expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// Directory holding this library's assembly (and its adjacent wwwroot), falling back to
        /// AppContext.BaseDirectory when the assembly location is empty.
        /// </summary>
        internal static string ContentRoot =>
            Path.GetDirectoryName(typeof(EmbeddedTelemetryServer).Assembly.Location) is { Length: > 0 } d
                ? d
                : AppContext.BaseDirectory;

        /// <summary>
        /// Returns at once if already running; otherwise it either leaves a started app in _app
        /// with Url set, or throws.
        /// </summary>
        public async Task StartAsync(string url = "http://localhost:5200", CancellationToken ct = default)
        {
            if (_app != null) return;

            var baseUri = new Uri(url);
            var host = baseUri.Host;
            int basePort = baseUri.Port > 0 ? baseUri.Port : 5200;

            // Walk upward from the configured port until one binds.
            const int maxAttempts = 64;
            // Example: a base port of 5200 tries 5200 through 5263, one port per attempt, before
            // giving up.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                string candidate = $"http://{host}:{basePort + attempt}";
                WebApplication? app = null;
                try
                {
                    var contentRoot = ContentRoot;
                    var wwwroot = Path.Combine(contentRoot, "wwwroot");

                    // Each attempt builds a fresh app, because a WebApplication that failed to
                    // start cannot be rebound to another port.
                    var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
                    {
                        ContentRootPath = contentRoot,
                        WebRootPath = Directory.Exists(wwwroot) ? wwwroot : null,
                        EnvironmentName = Microsoft.Extensions.Hosting.Environments.Production
                    });
                    builder.WebHost.UseUrls(host == "0.0.0.0"
                        ? $"http://*:{basePort + attempt}"
                        : candidate);
                    // Removes the host's log providers, so Kestrel and routing write no console
                    // output.
                    builder.Logging.ClearProviders();

                    // Registers the hub's raw-data object and a SourceAnalyzerService so route
                    // handlers that declare those parameter types receive them from the container.
                    builder.Services.AddSingleton(_hub.Raw);
                    builder.Services.AddSingleton(new SourceAnalyzerService());
                    app = builder.Build();
                    MapEndpoints(app);
                    // A bind conflict surfaces here; the catch filter only applies once Build has
                    // produced an app, so errors thrown while configuring or building propagate to
                    // the caller.
                    await app.StartAsync(ct);

                    // _app and Url are assigned only after a successful start, so a failed attempt
                    // never leaves IsRunning true.
                    _app = app;
                    Url = candidate;
                    return;
                }
                catch (Exception ex) when (app != null && (ex is IOException or System.Net.Sockets.SocketException or InvalidOperationException))
                {
                    // Bind failed (port busy): dispose this app and move on to the next port.
                    await app.DisposeAsync();
                    continue;
                }
            }
            // Reached only after every attempt failed with a bind-type exception.
            throw new InvalidOperationException($"No free port found near {basePort} for the embedded server");
        }

        public async Task StopAsync(CancellationToken ct = default)
        {
            // Makes a second stop, or a dispose after a stop, return immediately.
            if (_app == null) return;
            var app = _app;
            // Clearing the field before awaiting marks the server as stopped at once and lets a
            // later StartAsync build a new app.
            _app = null;
            // Bounded stop so a lingering connection cannot hang shutdown.
            await app.StopAsync(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
            // Runs after the bounded stop so the app's resources are released even if connections
            // were cut short.
            await app.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Called once per app instance from StartAsync before the app starts; the middleware and
        /// routes added here belong only to that instance.
        /// </summary>
        private void MapEndpoints(WebApplication app)
        {
            // Serve the web UI's files from wwwroot (index.html at "/" via the default file).
            app.UseDefaultFiles();
            // UseDefaultFiles must run first: it rewrites "/" to the default document, which this
            // middleware then serves; "no-cache" makes browsers revalidate the UI files on each
            // load.
            app.UseStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "no-cache"
            });

            // Every hub route below is relative to this group, so "/status" is served at
            // "/api/status".
            var telemetry = app.MapGroup("/api");

            // Extra routes go on the app rather than the group, so their patterns must already
            // include "/api".
            lock (_extraRoutes)
                foreach (var (pattern, handler) in _extraRoutes)
                    app.MapGet(pattern, handler);

            // Both sequences project to anonymous types with the same property names, types and
            // order, which Concat needs to compile; a field added to one must be added to the
            // other.
            telemetry.MapGet("/games", () => Results.Json(
                // Catalog games in order, then the replay entry last.
                GameCatalog.Games.Select(g => new
                {
                    id = g.Id,
                    legacyId = g.LegacyId ?? g.Id,
                    displayName = g.DisplayName,
                    physicsMap = g.PhysicsMap,
                    hasOpponents = g.HasOpponents,
                    opponentSource = g.OpponentSource.ToString()
                })
                .Concat(new[]
                {
                    new
                    {
                        // The replay entry is added by hand because it is read from
                        // GameCatalog.Replay rather than the Games list; its physicsMap is empty.
                        id = "replay",
                        legacyId = "replay",
                        displayName = GameCatalog.Replay.DisplayName,
                        physicsMap = "",
                        hasOpponents = true,
                        opponentSource = "Replay"
                    }
                })));

            // Unauthenticated read of connection and recording state, built by StatusHandler.
            telemetry.MapGet("/status", StatusHandler);

            telemetry.MapPost("/connect/{game}", (string game, HttpContext ctx) =>
            {
                if (!IsAuthorized(ctx)) return Results.Unauthorized();
                // "replay" goes to the hub as is; every other id is passed through Canonicalize
                // first, and an unknown id is left for the hub to reject in its message.
                var (ok, msg) = game == "replay" ? _hub.Connect("replay") : _hub.Connect(GameCatalog.Canonicalize(game));
                return Results.Json(new { success = ok, message = msg });
            });

            // Always reports success once authorized; the hub's Disconnect gives no result back.
            telemetry.MapPost("/disconnect", (HttpContext ctx) =>
            {
                if (!IsAuthorized(ctx)) return Results.Unauthorized();
                _hub.Disconnect();
                return Results.Json(new { success = true, message = "Disconnected" });
            });

            // Server-Sent Events: each frame is written as "data: <json>" followed by a blank
            // line; the X-Accel-Buffering header asks proxies not to buffer the stream.
            telemetry.MapGet("/stream", async (HttpContext ctx, CancellationToken ct) =>
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.Headers["Cache-Control"] = "no-cache";
                ctx.Response.Headers["Connection"] = "keep-alive";
                ctx.Response.Headers["X-Accel-Buffering"] = "no";

                // One channel per client, capped at 128 frames; a write into a full channel drops
                // the oldest queued frame instead of waiting, so a slow reader loses frames rather
                // than holding up the hub.
                var channel = System.Threading.Channels.Channel.CreateBounded<string>(
                    new System.Threading.Channels.BoundedChannelOptions(128) { FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest });
                // The returned id is the only handle for removing this subscription, which the
                // finally block does.
                var id = _hub.Subscribe(channel);

                try
                {
                    // Sends the current snapshot first so a new client renders immediately instead
                    // of waiting for the next published frame.
                    var latest = _hub.Latest;
                    if (latest != null)
                        await ctx.Response.WriteAsync("data: " + SnapshotJson.Serialize(latest) + "\n\n", ct);

                    // The loop ends when the request token is cancelled, which happens when the
                    // client disconnects; the resulting OperationCanceledException is swallowed
                    // below.
                    await foreach (var json in channel.Reader.ReadAllAsync(ct))
                    {
                        await ctx.Response.WriteAsync("data: " + json + "\n\n", ct);
                        await ctx.Response.Body.FlushAsync(ct);
                    }
                }
                catch (OperationCanceledException) { }
                finally { _hub.Unsubscribe(id); }
            });

            // A one-shot read of the latest snapshot with the snapshot serializer settings;
            // without data it still answers 200 with success false.
            telemetry.MapGet("/read-once", () =>
            {
                var snap = _hub.Latest;
                if (snap == null)
                    return Results.Json(new { success = false, message = "Not connected or no data yet" });
                return Results.Json(snap, SnapshotJson.SerializerOptions);
            });

            // Browser remote call. Body: {"kind":"...","message":"..."} (JSON, at most 2048 bytes).
            telemetry.MapPost("/call", async (HttpContext ctx) =>
            {
                // The token check runs before the Origin check and before the body is read.
                if (!IsAuthorized(ctx)) return Results.Unauthorized();

                // Reject browser requests whose Origin host differs from the host being served.
                // Requests without an Origin header are unaffected.
                if (ctx.Request.Headers.Origin.Count > 0 &&
                    Uri.TryCreate(ctx.Request.Headers.Origin[0], UriKind.Absolute, out var originUri) &&
                    !string.Equals(originUri.Host, ctx.Request.Host.Host, StringComparison.OrdinalIgnoreCase))
                    return Results.StatusCode(403);

                // One byte larger than the limit, so a body of 2049 or more bytes is detectable. A
                // 2048-byte body fills the buffer to 2048, the next read into the last slot
                // returns 0, and the loop breaks; a 2049-byte body reaches total 2049 and returns
                // 413.
                var buffer = new byte[2049];
                var total = 0;
                while (total <= 2048)
                {
                    var read = await ctx.Request.Body.ReadAsync(buffer.AsMemory(total), ctx.RequestAborted);
                    if (read == 0) break;
                    total += read;
                    if (total > 2048) return Results.StatusCode(413);
                }

                RemoteCallPayload? payload;
                // Case-insensitive names accept "Kind" or "kind"; an empty body or malformed JSON
                // raises JsonException, which becomes a 400.
                try { payload = JsonSerializer.Deserialize<RemoteCallPayload>(buffer.AsSpan(0, total), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
                catch (JsonException) { return Results.BadRequest(new { success = false, message = "invalid JSON" }); }
                // A body that is the JSON literal null deserializes to null and is rejected here.
                if (payload == null) return Results.BadRequest(new { success = false, message = "invalid payload" });

                // Only the message is required; the kind may end up empty after trimming and is
                // still forwarded.
                var msg = (payload.Message ?? "").Trim();
                if (msg.Length == 0) return Results.BadRequest(new { success = false, message = "message required" });
                // Long values are cut, not rejected: a 250-character message keeps its first 200
                // characters and the kind keeps at most 32.
                if (msg.Length > 200) msg = msg.Substring(0, 200);
                var kind = (payload.Kind ?? "").Trim();
                if (kind.Length > 32) kind = kind.Substring(0, 32);

                // Handlers run synchronously on the request thread before the 200 response is
                // written; with no subscribers the call is still acknowledged.
                RemoteCallReceived?.Invoke(kind, msg);
                return Results.Ok(new { success = true });
            });

            // The response is built from the latest snapshot's opponent data and its GameId; the
            // game route value is not read.
            telemetry.MapGet("/opponents/{game}", (string game) =>
            {
                var snap = _hub.Latest;
                if (snap?.Opponents == null)
                    return Results.Json(new { success = false, message = "No opponent data (is the game running / broadcast enabled?)" });
                // The count, the stale and broadcast flags, and the entry list are all taken from
                // the same snapshot object.
                return Results.Json(new { game = snap.GameId, count = snap.Opponents.Entries.Count, stale = snap.Opponents.IsStale, broadcastEnabled = snap.Opponents.BroadcastEnabled, entries = snap.Opponents.Entries }, SnapshotJson.SerializerOptions);
            });

            telemetry.MapGet("/broadcast/status", () =>
            {
                // Null until a broadcast connection exists; "demo" in the reply holds the
                // broadcast client's IsConnected value.
                var bc = _hub.Broadcast;
                if (bc == null)
                    return Results.Json(new { demo = false, message = "Broadcast not active (connect to ACC)" });
                return Results.Json(new { demo = bc.IsConnected, port = bc.BoundPort, messages = bc.MessageCount,
                    lastError = bc.LastError, registerResult = bc.RegisterResult, cars = bc.GetAllCars().Length,
                    track = bc.TrackName, trackLength = bc.TrackLengthM, lastPacket = bc.LastPacketTime, replay = bc.IsReplay });
            });

            // Raw-data endpoints: per-section enumeration of the game's raw data blocks.
            telemetry.MapGet("/raw/{game}/fields", (string game, RawDataService raw) =>
            {
                // Validates against the catalog after canonicalizing, so any alias that
                // Canonicalize accepts is allowed here.
                if (!IsKnownGame(game))
                    return Results.BadRequest(new { success = false, message = "Unknown game: " + game });
                var canon = GameCatalog.Canonicalize(game);
                // The raw reader keys on the legacy id when the catalog has one.
                var accKey = GameCatalog.Find(canon)?.LegacyId ?? canon;
                // Le Mans Ultimate exposes header, scoring and physics blocks; every other game is
                // read as physics, graphics and static.
                var sections = canon == "lemansultimate"
                    ? new[] { "header", "scoring", "physics" }
                    : new[] { "physics", "graphics", "static" };
                var result = new Dictionary<string, object>();
                foreach (var sec in sections)
                {
                    // Sections with no fields are left out of the JSON instead of appearing as
                    // empty arrays.
                    var entries = raw.GetRawFields(accKey, sec);
                    // offsetHex is blank for fields with a negative offset; an offset of 28 is
                    // printed as "0x1C".
                    if (entries.Count > 0)
                        result[sec] = entries.Select(f => new { name = f.Name, type = f.Type.ToString(), unit = f.Unit, offset = f.Offset, offsetHex = f.Offset >= 0 ? $"0x{f.Offset:X}" : "" }).ToList();
                }
                // Indented output suits reading the field list by hand in a browser.
                return Results.Json(result, new JsonSerializerOptions { WriteIndented = true });
            });

            telemetry.MapGet("/raw/{game}/values", (string game, RawDataService raw) =>
            {
                if (!IsKnownGame(game))
                    return Results.BadRequest(new { success = false, message = "Unknown game: " + game });
                var canon = GameCatalog.Canonicalize(game);
                var accKey = GameCatalog.Find(canon)?.LegacyId ?? canon;
                var sections = canon == "lemansultimate"
                    ? new[] { "header", "scoring", "physics" }
                    : new[] { "physics", "graphics", "static" };
                var result = new Dictionary<string, object>();
                // All sections share one flat dictionary, so a name that appears in a later
                // section overwrites the earlier value.
                foreach (var sec in sections)
                    foreach (var (name, value) in raw.ReadRawValues(accKey, sec))
                        result[name] = value;

                // JSON can't represent NaN/Infinity.
                foreach (var key in result.Where(kv => kv.Value is float f && (float.IsNaN(f) || float.IsInfinity(f)) || kv.Value is double d && (double.IsNaN(d) || double.IsInfinity(d))).Select(kv => kv.Key).ToList())
                    result[key] = 0f;

                // Keys starting with "_" are not counted as data: an empty result, or one holding
                // only such keys, is reported as unreadable.
                if (!result.Any(kvp => !kvp.Key.StartsWith("_")))
                    return Results.Json(new { success = false, message = "Cannot read raw data. Is the game running?" });
                return Results.Json(result, new JsonSerializerOptions { WriteIndented = true, MaxDepth = 64 });
            });

            telemetry.MapGet("/raw/{game}/coverage", (string game, RawDataService raw, SourceAnalyzerService analyzer) =>
            {
                if (!IsKnownGame(game))
                    return Results.BadRequest(new { success = false, message = "Unknown game: " + game });
                var canon = GameCatalog.Canonicalize(game);
                var accKey = GameCatalog.Find(canon)?.LegacyId ?? canon;
                // For Le Mans Ultimate the coverage report here uses only the physics fields;
                // other games add graphics and static.
                var rawFields = raw.GetRawFields(accKey, "physics");
                if (canon != "lemansultimate")
                {
                    rawFields.AddRange(raw.GetRawFields(accKey, "graphics"));
                    rawFields.AddRange(raw.GetRawFields(accKey, "static"));
                }
                var report = analyzer.GetGameCoverageReport(canon, rawFields);
                return Results.Json(report, new JsonSerializerOptions { WriteIndented = true });
            });

            telemetry.MapPost("/log/coverage/{game}", (string game, HttpContext ctx, RawDataService raw, SourceAnalyzerService analyzer) =>
            {
                if (!IsAuthorized(ctx)) return Results.Unauthorized();
                if (!IsKnownGame(game))
                    return Results.BadRequest(new { success = false, message = "Unknown game: " + game });

                var canon = GameCatalog.Canonicalize(game);
                var accKey = GameCatalog.Find(canon)?.LegacyId ?? canon;
                var rawFields = raw.GetRawFields(accKey, "physics");
                // Unlike the GET coverage route, this one adds header and scoring for Le Mans
                // Ultimate before building the report.
                if (canon == "lemansultimate")
                {
                    rawFields.AddRange(raw.GetRawFields(accKey, "header"));
                    rawFields.AddRange(raw.GetRawFields(accKey, "scoring"));
                }
                else
                {
                    rawFields.AddRange(raw.GetRawFields(accKey, "graphics"));
                    rawFields.AddRange(raw.GetRawFields(accKey, "static"));
                }
                var report = analyzer.GetGameCoverageReport(canon, rawFields);
                // The logger is keyed by the legacy-or-canonical key and returns the name of the
                // file it wrote.
                var filename = _hub.Logger.LogCoverage(accKey, GameCatalog.DisplayName(canon), report);
                // A missing report key gives 0; Convert.ToInt32 accepts the value whatever numeric
                // type the report stored.
                var rawCount = report.TryGetValue("totalRaw", out var rc) ? Convert.ToInt32(rc) : 0;
                var mapped = report.TryGetValue("mappedInMainApp", out var mc) ? Convert.ToInt32(mc) : 0;
                return Results.Json(new { success = true, filename, totalRawFields = rawCount, mappedCount = mapped });
            });

            telemetry.MapPost("/log/raw/{game}", (string game, HttpContext ctx, RawDataService raw) =>
            {
                if (!IsAuthorized(ctx)) return Results.Unauthorized();
                if (!IsKnownGame(game))
                    return Results.BadRequest(new { success = false, message = "Unknown game: " + game });

                var canon = GameCatalog.Canonicalize(game);
                var accKey = GameCatalog.Find(canon)?.LegacyId ?? canon;
                // For Le Mans Ultimate only the physics block is logged here.
                var sections = canon == "lemansultimate"
                    ? new[] { "physics" }
                    : new[] { "physics", "graphics", "static" };

                var allValues = new Dictionary<string, object>();
                foreach (var sec in sections)
                    foreach (var (name, value) in raw.ReadRawValues(accKey, sec))
                        allValues[name] = value;

                // Checks the total number of entries, so a result holding only "_" keys still
                // counts as data here, unlike the values route.
                if (allValues.Count == 0)
                    return Results.Json(new { success = false, message = "Cannot read raw data" });

                var filename = _hub.Logger.LogRawData(accKey, GameCatalog.DisplayName(canon), allValues);
                return Results.Json(new { success = true, filename, fieldCount = allValues.Count });
            });

            telemetry.MapPost("/log/mapped/{game}", (string game, HttpContext ctx) =>
            {
                if (!IsAuthorized(ctx)) return Results.Unauthorized();
                if (!IsKnownGame(game))
                    return Results.BadRequest(new { success = false, message = "Unknown game: " + game });

                var canon = GameCatalog.Canonicalize(game);
                var accKey = GameCatalog.Find(canon)?.LegacyId ?? canon;
                var snap = _hub.Latest;
                if (snap == null) return Results.Json(new { success = false, message = "Not connected or no data" });

                // Flattens the latest snapshot; the game route value only names the log file and
                // picks the display name.
                var flat = snap.ToFlat();
                var filename = _hub.Logger.LogMappedData(accKey, GameCatalog.DisplayName(canon), flat);
                return Results.Json(new { success = true, filename, fieldCount = flat.Count });
            });

            telemetry.MapPost("/log/reference/{game}", (string game, HttpContext ctx, RawDataService raw, SourceAnalyzerService analyzer) =>
            {
                if (!IsAuthorized(ctx)) return Results.Unauthorized();
                if (!IsKnownGame(game))
                    return Results.BadRequest(new { success = false, message = "Unknown game: " + game });

                var canon = GameCatalog.Canonicalize(game);
                var accKey = GameCatalog.Find(canon)?.LegacyId ?? canon;

                // Combine all raw fields for analysis
                var rawFields = raw.GetRawFields(accKey, "physics");
                // Field list for the reference log: physics plus the game-specific blocks, the
                // same set the coverage POST uses.
                if (canon == "lemansultimate")
                {
                    rawFields.AddRange(raw.GetRawFields(accKey, "header"));
                    rawFields.AddRange(raw.GetRawFields(accKey, "scoring"));
                }
                else
                {
                    rawFields.AddRange(raw.GetRawFields(accKey, "graphics"));
                    rawFields.AddRange(raw.GetRawFields(accKey, "static"));
                }

                // Read all raw values
                var allRaw = new Dictionary<string, object>();
                // The values read can differ from the field list: rFactor 2 reads physics only,
                // even though its field list also includes graphics and static.
                var sections = canon == "lemansultimate"
                    ? new[] { "header", "scoring", "physics" }
                    : canon == "rfactor2" ? new[] { "physics" } : new[] { "physics", "graphics", "static" };
                foreach (var sec in sections)
                    foreach (var (name, value) in raw.ReadRawValues(accKey, sec))
                        allRaw[name] = value;

                // Build mapped snapshot
                var snap = _hub.Latest;
                // Null when no snapshot exists yet; the logger then gets null for the mapped part
                // instead of the request failing.
                var flat = snap?.ToFlat();

                // Get coverage
                var coverage = analyzer.GetGameCoverageReport(canon, rawFields);

                // One file combines field definitions, raw values, mapped values and coverage; the
                // reply counts only the field definitions.
                var filename = _hub.Logger.LogReference(accKey, GameCatalog.DisplayName(canon), rawFields, allRaw, flat, coverage);
                return Results.Json(new { success = true, filename, fieldsLogged = rawFields.Count });
            });

            // FileInfo and File.GetLastWriteTime are queried per file as the response is
            // serialized.
            telemetry.MapGet("/log/files", () => Results.Json(
                _hub.Logger.GetLogFiles().Select(f => new
                {
                    name = Path.GetFileName(f),
                    path = f,
                    size = new FileInfo(f).Length,
                    modified = File.GetLastWriteTime(f)
                })));

            // The route value is passed to the hub unchanged as the recording name; the hub's
            // result decides success.
            telemetry.MapPost("/log/frames/start/{name}", (string name, HttpContext ctx) =>
            {
                if (!IsAuthorized(ctx)) return Results.Unauthorized();
                var (ok, msg) = _hub.StartRecording(name);
                return Results.Json(new { success = ok, message = msg });
            });

            telemetry.MapPost("/log/frames/stop", (HttpContext ctx) =>
            {
                if (!IsAuthorized(ctx)) return Results.Unauthorized();
                var file = _hub.StopRecording();
                // An empty string from StopRecording means nothing was saved; otherwise the file
                // name is returned as the message.
                return Results.Json(new { success = file != "", message = file });
            });
        }

        /// <summary>
        /// A game is known only if its canonical id resolves in the catalog.
        /// </summary>
        private static bool IsKnownGame(string game) => GameCatalog.Find(GameCatalog.Canonicalize(game)) != null;

        /// <summary>
        /// Disposal reuses StopAsync, so disposing an already stopped server does nothing.
        /// </summary>
        public async ValueTask DisposeAsync() => await StopAsync();

        /// <summary>
        /// Every value is read from the hub separately at request time, so the fields are not one
        /// atomic view; snapshot is null before the first frame.
        /// </summary>
        private IResult StatusHandler() => Results.Json(new
        {
            connected = _hub.IsConnected,
            gameId = _hub.CurrentGameId,
            gameName = GameCatalog.DisplayName(_hub.CurrentGameId),
            status = _hub.Status.ToString(),
            readCount = _hub.ReadCount,
            frame = _hub.FrameNumber,
            sessionEpoch = _hub.SessionEpoch,
            lastActivity = _hub.LastActivity,
            clients = _hub.SubscriberCount,
            recording = _hub.IsRecording,
            autoDetect = _hub.AutoDetect,
            snapshot = _hub.Latest?.Timestamp
        });

        /// <summary>
        /// Body shape for /api/call; both members are nullable so a missing property deserializes
        /// instead of failing.
        /// </summary>
        public sealed record RemoteCallPayload(string? Kind, string? Message);
    }
}
