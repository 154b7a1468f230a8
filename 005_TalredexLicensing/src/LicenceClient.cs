using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Resources;

namespace Talredex.Licensing;

/// <summary>
/// Talks to the licence server and keeps the offline grace cache the apps rely on.
///
/// Thin and UI-free by design: it returns a <see cref="LicenceSnapshot"/> and throws
/// <see cref="LicenceException"/>, so each host application decides how to present
/// problems. Every issued token is verified locally before it is trusted, and the
/// cache is rejected if its token names a different product or machine.
///
/// Networking is async and <see cref="HttpClient"/> has a timeout, so
/// none of this blocks a UI thread that the caller does not put it on.
/// </summary>
public sealed class LicenceClient
{
    /// <summary>The licence endpoint used when no other one is configured.</summary>
    public const string DefaultServerUrl = "https://licensing.example/api/licence.php";

    /// <summary>The key that issued tokens are verified with.</summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPb5vaqMD7kYoqowWDnSp2ENUu3JI\r\nDsYhNulcA2dRP3vvzPKZjrpX8lG5Rot5EFvExM/4m8qgsSAygekO0CBkEQ==\r\n-----END PUBLIC KEY-----";

    /// <summary>The product identifier the desktop app licenses.</summary>
    public const string DefaultProduct = "minotra";

    /// <summary>Protocol version sent with requests.</summary>
    public const int Protocol = 2;

    /// <summary>
    /// The message the apps show to ask the user to sign in, so every
    /// application says it the same way.
    /// </summary>
    public const string SignInMessage = "Sign in with Discord to start your free trial or use your licence.";

    /// <summary>The machine fingerprint this instance binds licences to.</summary>
    public string MachineId => machine;

    /// <summary>The product identifier this instance licenses.</summary>
    public string Product => product;

    /// <summary>
    /// The current sign-in session token, if any (see <see cref="SignedIn"/>).
    /// </summary>
    internal string? Session => sessionToken();

    /// <summary>True when this instance holds a sign-in session.</summary>
    public bool SignedIn => ReadSessionClaim(sessionToken()) is not null;

    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);

    private readonly string product;
    private readonly string serverUrl;
    private readonly string cacheFile;
    private readonly HttpClient http;
    private readonly Func<DateTimeOffset> now;
    private readonly string machine;
    private readonly string publicKeyPem;
    private readonly Func<string?> sessionToken;

    /// <param name="product">Product identifier.</param>
    /// <param name="cacheDirectory">Where the grace cache lives. Defaults to a folder under the
    /// roaming application data folder.</param>
    /// <param name="http">HTTP client to use; one is created if not supplied.</param>
    /// <param name="serverUrl">Override the licence endpoint (used by tests).</param>
    /// <param name="now">Clock override (used by tests).</param>
    /// <param name="machineId">Override the machine fingerprint (used by tests).</param>
    /// <param name="publicKeyPem">Verification key to use instead of the shipped one (used by tests).</param>
    /// <param name="sessionTokenProvider">
    /// Where the sign-in session lives. Injected so an app can choose a backing
    /// store. When nothing is injected, no session is assumed.
    /// </param>
    public LicenceClient(
        string product,
        string? cacheDirectory = null,
        HttpClient? http = null,
        string? serverUrl = null,
        Func<DateTimeOffset>? now = null,
        string? machineId = null,
        string? publicKeyPem = null,
        Func<string?>? sessionTokenProvider = null)
    {
        // The default provider returns null, so with nothing injected SignedIn is false and
        // Current reports None.
        this.sessionToken = sessionTokenProvider ?? (() => null);
        this.publicKeyPem = publicKeyPem ?? StringTable.GetString10();
        this.product = product;
        // Precedence is the explicit argument, then the environment variable, then the built-in
        // endpoint.
        this.serverUrl = serverUrl ?? Environment.GetEnvironmentVariable(StringTable.GetString11()) ?? StringTable.GetString12();
        string dir = cacheDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString13(), StringTable.GetString14());
        cacheFile = Path.Combine(dir, product + StringTable.GetString15());
        // The 20-second timeout bounds each request; when it fires it surfaces as a retryable
        // LicenceException.
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        machine = machineId ?? computeMachineId();
    }

    /// <summary>
    /// The licence state as far as the signed-in session and the local cache tell it,
    /// without asking the server.
    /// </summary>
    public LicenceSnapshot Current(bool lastRefreshFailed = false)
    {
        // Without a session the cache is not even read, whatever licence it holds.
        string? claim = ReadSessionClaim(sessionToken());
        if (claim is null)
            return new(product, LicenceState.None, Message: StringTable.GetString16());

        var cache = readCache();
        if (cache?.Token is null)
            return new(product, LicenceState.None);

        var t = VerifyAndParseToken(cache.Token);
        if (t is null)
            return new(product, LicenceState.None, Message: StringTable.GetString17());

        // A token with no Did is not tied to an account and is accepted for any session. One with
        // a Did must name the same account as the current session's claim.
        if (!string.IsNullOrEmpty(t.Did) && t.Did != claim)
            return new(product, LicenceState.None, Message: StringTable.GetString18());

        return statusFrom(t, lastRefreshFailed);
    }

    /// <summary>Reads the identifying claim from an unverified session token; null when absent or unreadable.</summary>
    internal static string? ReadSessionClaim(string? session)
    {
        if (string.IsNullOrEmpty(session)) return null;
        // dot <= 0 rejects both a token with no dot (-1) and one with an empty first segment.
        int dot = session.IndexOf('.');
        if (dot <= 0) return null;
        try
        {
            // Only the first segment is decoded and no signature is checked, so this claim is good
            // only for comparing against a token's Did.
            using var doc = JsonDocument.Parse(Base64UrlDecode(session[..dot]));
            return doc.RootElement.TryGetProperty(StringTable.GetString19(), out var uid) && uid.ValueKind == JsonValueKind.String
                   && uid.GetString() is { Length: > 0 } hash ? hash : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    /// <summary>Starts the trial for this machine.</summary>
    public Task<LicenceSnapshot> StartTrialAsync(CancellationToken ct = default)
        => requestSnapshotAsync(StringTable.GetString20(),
            new { protocol = Protocol, product, machine }, null, ct);

    /// <summary>Activates a licence key for this machine.</summary>
    public Task<LicenceSnapshot> ActivateAsync(string key, CancellationToken ct = default)
        => ActivateAsync(key, null, ct);

    /// <summary>Activates a licence key for this machine, sending the given sign-in session with the request.</summary>
    public Task<LicenceSnapshot> ActivateAsync(string key, string? sessionToken, CancellationToken ct = default)
        => requestSnapshotAsync(StringTable.GetString21(),
            new
            {
                protocol = Protocol,
                product,
                machine,
                key = key.Trim(),
                host = Environment.MachineName
            },
            key.Trim(), ct, sessionToken);

    /// <summary>
    /// Hands the signed-in account's licence to this machine, without the user typing
    /// a key.
    /// 
    /// Needs a sign-in session, either the one passed in or this instance's own
    /// (see <see cref="SignedIn"/>).
    /// </summary>
    public async Task<LicenceSnapshot> ActivateWithAccountAsync(string? sessionToken, CancellationToken ct = default)
    {
        var body = new { protocol = Protocol, product, machine, host = Environment.MachineName };
        var res = await exchangeAsync(StringTable.GetString78(), body, ct, sessionToken);
        // An absent key in the reply passes null to Apply, which keeps whatever key is already
        // cached.
        string? k = res.TryGetProperty(StringTable.GetString79(), out var key) ? key.GetString() : null;
        return Apply(res, k);
    }

    /// <summary>Re-verifies the cached token with the server, using the stored key (if any).</summary>
    public async Task<LicenceSnapshot> RefreshAsync(CancellationToken ct = default)
    {
        var cache = readCache();
        var t = cache?.Token is null ? null : VerifyAndParseToken(cache.Token);
        // Null when no key is stored or when the blob was protected for another Windows user.
        string? key = decryptKey(cache?.Key);

        // A refresh needs both an activation id from a verified token and a key this user can
        // decrypt. Without either, the answer comes from local state only.
        if (t?.ActivationId is not null && key is not null)
        {
            var body = new { product, machine, key, activationId = t.ActivationId };
            return await requestSnapshotAsync("/gg-license-tool/api/refresh.php", body, key, ct);
        }
        return Current(lastRefreshFailed: false);
    }

    /// <summary>Frees this seat on the server and clears the local cache.</summary>
    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        var cache = readCache();
        var t = cache?.Token is null ? null : VerifyAndParseToken(cache.Token);
        string? key = decryptKey(cache?.Key);

        if (t?.ActivationId is not null && key is not null)
        {
            var body = new { product, machine, key, activationId = t.ActivationId };
            // A server failure is ignored so the local cache is still removed; a seat that was not
            // freed stays taken on the server.
            try { await exchangeAsync(StringTable.GetString80(), body, ct); }
            catch (LicenceException) { /* best effort — still clear the local cache */ }
        }
        // File.Delete does not throw when the file is missing; a locked file is left in place.
        try { File.Delete(cacheFile); } catch (IOException) { }
    }

    /// <summary>
    /// Sends a request to a licence endpoint and turns the issued token into a snapshot.
    /// </summary>
    private async Task<LicenceSnapshot> requestSnapshotAsync(string path, object body, string? key, CancellationToken ct, string? sessionToken = null)
    {
        var res = await exchangeAsync(path, body, ct, sessionToken);
        return Apply(res, key);
    }

    /// <summary>
    /// POSTs a JSON body to a licence endpoint and returns the server's reply when it
    /// reports success; otherwise throws a <see cref="LicenceException"/>.
    /// </summary>
    private async Task<JsonElement> exchangeAsync(string path, object body, CancellationToken ct, string? sessionToken = null)
    {
        HttpResponseMessage res;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + StringTable.GetString81() + path)
            {
                Content = JsonContent.Create(body),
            };
            // An explicitly passed session wins; otherwise the injected provider is asked on every
            // request, so a session that changes later is picked up.
            sessionToken ??= this.sessionToken();
            if (!string.IsNullOrEmpty(sessionToken)) request.Headers.TryAddWithoutValidation(StringTable.GetString82(), sessionToken);

            res = await http.SendAsync(request, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or InvalidOperationException) && !ct.IsCancellationRequested)
        {
            throw new LicenceException(StringTable.GetString83(), retryable: true);
        }

        JsonElement root;
        // The status code is only used for messages here. A reply that is not JSON is retryable
        // only for 5xx, e.g. 503 yes, 404 no.
        try { root = await res.Content.ReadFromJsonAsync<JsonElement>(ct); }
        catch (JsonException)
        {
            throw new LicenceException($"{StringTable.GetString84()}{(int)res.StatusCode}{StringTable.GetString85()}",
                retryable: (int)res.StatusCode >= 500);
        }

        // Success is decided by the reply's boolean flag being literally true, not by the HTTP
        // status; an object without it falls through to the error path.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(StringTable.GetString86(), out var ok) && ok.ValueKind == JsonValueKind.True)
            return root;

        string msg = root.ValueKind == JsonValueKind.Object && root.TryGetProperty(StringTable.GetString87(), out var e)
            ? e.GetString() ?? $"{StringTable.GetString89()}{(int)res.StatusCode}{StringTable.GetString85()}"
            : $"{StringTable.GetString89()}{(int)res.StatusCode}{StringTable.GetString85()}";
        string? badge = root.ValueKind == JsonValueKind.Object && root.TryGetProperty(StringTable.GetString88(), out var b)
            ? b.GetString() : null;
        // Only these two badge values mark the failure as retryable; any other badge, or none, is
        // final.
        bool retry = badge == StringTable.GetString90() || badge == StringTable.GetString91();
        throw new LicenceException(msg, retryable: retry, badge: badge);
    }

    /// <summary>
    /// Verifies the server's newly issued token, stores the cached activation, and
    /// converts the payload to a snapshot. <paramref name="key"/> is null when the
    /// caller handed over no key at all (an account handoff), in which case the key
    /// already cached is kept.
    /// </summary>
    private LicenceSnapshot Apply(JsonElement res, string? key)
    {
        string token = res.GetProperty(StringTable.GetString22()).GetString()
            ?? throw new LicenceException(StringTable.GetString23());
        // Verification happens before writeCache, so a token that fails the signature or binding
        // check throws and leaves the existing cache untouched.
        var tokenPayload = VerifyAndParseToken(token)
            ?? throw new LicenceException(StringTable.GetString24());
        var cache = readCache();

        string token_ = token;
        string? key_;
        // A null key keeps the cached encrypted blob as it is rather than re-encrypting it. A
        // supplied key replaces it, so the stored key always belongs to the latest activation that
        // sent one.
        if (key is null) key_ = cache?.Key;
        else key_ = encryptKey(key);
        writeCache(new CacheFile(token_, key_));
        return statusFrom(tokenPayload, false);
    }

    /// <summary>Builds a snapshot from a verified token payload, applying the offline grace rules.</summary>
    private LicenceSnapshot statusFrom(TokenPayload t, bool lastRefreshFailed)
    {
        long nowSec = now().ToUnixTimeSeconds();
        var validUntil = DateTimeOffset.FromUnixTimeSeconds(t.ValidUntil);
        // A blank portal is reported as no portal.
        string? dest = string.IsNullOrWhiteSpace(t.Portal) ? null : t.Portal;
        string status = t.Status;

        if (status == StringTable.GetString25())
        {
            // Expiry is strict: when nowSec equals ValidUntil the licence already counts as
            // expired. Within validity, a failed refresh reports Grace instead of Licensed.
            if (nowSec < t.ValidUntil)
                return new(product, lastRefreshFailed ? LicenceState.OfflineGrace : LicenceState.Licensed, validUntil, t.KeyDisplay, t.Email, dest);
            return new(product, LicenceState.None, validUntil, t.KeyDisplay, t.Email, dest, StringTable.GetString28());
        }
        if (status == StringTable.GetString20() && nowSec < t.ValidUntil)
            return new(product, LicenceState.Trial, validUntil, PortalUrl: dest);
        // A trial status past ValidUntil, and the second status, both report TrialExpired.
        if (status == StringTable.GetString20() || status == StringTable.GetString26())
            return new(product, LicenceState.TrialExpired, validUntil, Message: StringTable.GetString29(), PortalUrl: dest);
        if (status == StringTable.GetString27())
            return new(product, LicenceState.VersionOutdated, PortalUrl: dest, Message: StringTable.GetString30());
        // Any status not recognised above yields None rather than throwing.
        return new(product, LicenceState.None);
    }

    /// <summary>
    /// Verifies a token's signature and binding at the same time:
    /// a token is only accepted where it is both signed by us and meant for
    /// this product on this machine, which is what makes a copied cache file
    /// (or a token for another licence of ours) worthless.
    /// </summary>
    internal TokenPayload? VerifyAndParseToken(string token)
    {
        try
        {
            int dot = token.IndexOf('.');
            if (dot <= 0) return null;
            string body = token[..dot];
            byte[] sig = Base64UrlDecode(token[(dot + 1)..]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature covers the ASCII text of the base64url body exactly as sent, not the
            // decoded JSON. So the payload is only parsed after it has verified, and a re-encoded
            // body would fail.
            if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(body), sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;

            var payload = JsonSerializer.Deserialize<TokenPayload>(Base64UrlDecode(body), s_json);
            // Product must match exactly, but the machine matches ignoring case; computeMachineId
            // always yields lowercase hex, so an uppercase fingerprint in a token still binds.
            if (payload is null || payload.Product != product
                || !string.Equals(payload.Machine, machine, StringComparison.OrdinalIgnoreCase))
                return null;
            return payload;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
        { return null; }
    }

    /// <summary>Decodes unpadded URL-safe base64 used in tokens.</summary>
    private static byte[] Base64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding stripped from base64url. A 10-character segment gives 10 % 4 = 2,
        // so (4 - 2) % 4 = 2 '=' are added; a length that is a multiple of 4 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    // Hardware/host fingerprint so a licence can't simply be copied to another machine.
    private static string computeMachineId()
    {
        string host;
        try
        {
            // The 64-bit registry view makes a 32-bit process read the same value as a 64-bit one,
            // keeping the fingerprint stable across builds.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(StringTable.GetString31());
            // Any failure or missing value falls back to the machine name, so a fingerprint is
            // always produced.
            host = key?.GetValue(StringTable.GetString32()) as string ?? Environment.MachineName;
        }
        catch (Exception) { host = Environment.MachineName; }
        // The result is always 64 lowercase hex characters from SHA-256, so the raw host value is
        // never sent.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(StringTable.GetString33() + host))).ToLowerInvariant();
    }

    private CacheFile? readCache()
    {
        try
        {
            // A missing file means no licence; this returns null rather than throwing.
            return File.Exists(cacheFile) ? JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(cacheFile), s_json) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A corrupt/locked cache file is treated as "no licence".
            return null;
        }
    }

    private void writeCache(CacheFile c)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
        // Writing to a temporary file and then moving it over the cache means a reader never sees
        // half-written JSON; an interrupted write leaves the previous cache in place.
        string tmp = cacheFile + StringTable.GetString34();
        File.WriteAllText(tmp, JsonSerializer.Serialize(c, s_json));
        File.Move(tmp, cacheFile, overwrite: true);
    }

    /// <summary>Encrypts a licence key for the cache, bound to the current Windows user.</summary>
    private static string encryptKey(string key)
        => Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(StringTable.GetString35()), DataProtectionScope.CurrentUser));

    /// <summary>Decrypts a cached licence key; null if absent or not decryptable (different user/machine).</summary>
    private static string? decryptKey(string? blob)
    {
        if (string.IsNullOrEmpty(blob)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(blob), Encoding.UTF8.GetBytes(StringTable.GetString35()), DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed record CacheFile(string? Token, string? Key);

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal sealed record TokenPayload(
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("validUntil")] long ValidUntil,
        [property: JsonPropertyName("activationId")] string? ActivationId = null,
        [property: JsonPropertyName("keyDisplay")] string? KeyDisplay = null,
        [property: JsonPropertyName("email")] string? Email = null,
        [property: JsonPropertyName("portal")] string? Portal = null,
        [property: JsonPropertyName("did")] string? Did = null);
}
