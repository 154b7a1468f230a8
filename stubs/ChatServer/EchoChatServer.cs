// Stand-in for the OpenAI-compatible chat server (Ollama, LM Studio or the app's managed
// llama.cpp server) that the desktop's EngineerWriter posts to; no language model can be had here.
// It listens on 127.0.0.1 only and answers POST /v1/chat/completions from the request it gets: the
// reply is what the last user message asks to be said (the text after the first colon of its first
// line), cut at the request's max_tokens words with finish_reason "length", as a real server cuts a
// reply at its token cap.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Stubs.ChatServer;

/// <summary>A loopback chat-completions server that says back what it is asked to say.</summary>
public sealed class EchoChatServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Starts listening on a free port of 127.0.0.1.</summary>
    public EchoChatServer()
    {
        int port = LicenceServer.RefusingLicenceServer.FreePort();
        Endpoint = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>The OpenAI-style base address, ending in /v1.</summary>
    public string Endpoint { get; }

    /// <summary>The bodies of the requests received, in order.</summary>
    public List<string> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            lock (Requests) Requests.Add(body);
            byte[] answer;
            if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url?.AbsolutePath != "/v1/chat/completions")
            {
                ctx.Response.StatusCode = 404;
                answer = Encoding.UTF8.GetBytes("{\"error\":\"not found\"}");
            }
            else
            {
                try { answer = Complete(body); }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    ctx.Response.StatusCode = 400;
                    answer = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = ex.Message }));
                }
            }
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(answer);
            ctx.Response.Close();
        }
    }

    private static byte[] Complete(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        string user = root.GetProperty("messages").EnumerateArray()
            .Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
        string first = user.Split('\n')[0];
        string said = first[(first.IndexOf(':') + 1)..].Trim();
        var words = said.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int cap = root.TryGetProperty("max_tokens", out var max) ? max.GetInt32() : int.MaxValue;
        bool cut = words.Length > cap;
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model = root.GetProperty("model").GetString(),
            choices = new[]
            {
                new
                {
                    index = 0,
                    message = new { role = "assistant", content = cut ? string.Join(' ', words.Take(cap)) : said },
                    finish_reason = cut ? "length" : "stop",
                },
            },
        });
    }

    /// <summary>Stops the server.</summary>
    public void Dispose() => _listener.Close();
}
