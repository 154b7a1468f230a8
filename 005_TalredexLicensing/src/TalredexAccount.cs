using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Resources;

namespace Talredex.Licensing;

/// <summary>
/// Account session: a browser sign-in flow that obtains a session token,
/// persisted (DPAPI encrypted) to %AppData%.
/// </summary>
public sealed class TalredexAccount {
  public const string ServerUrl = "https://service.example/api/beta.php";

  public TalredexAccount(string? accountFile = null) {
    _accountFile = accountFile ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        StringTable.GetString13(), StringTable.GetString64());

    _http.DefaultRequestHeaders.TryAddWithoutValidation(StringTable.GetString65(), StringTable.GetString66());
  }

  /// <summary>The session bearer token, or null when not signed in.</summary>
  public string? SessionToken => Load()?.Token;
  /// <summary>
  /// Each access reads and decrypts the file again.
  /// </summary>
  public string? Name => Load()?.Account?.Name;

  /// <summary>
  /// Runs the browser sign-in: opens the sign-in page, catches the one-time
  /// code over a loopback redirect, exchanges it for a session token, and
  /// persists it. Returns true on success.
  /// </summary>
  public async Task<bool> SignInAsync(CancellationToken ct = default) {
    // PKCE pair (RFC 7636, S256) plus an OAuth "state" nonce against login
    // CSRF — built from the platform CSPRNG, URL-safe base64, no padding.
    string state = B64Url(RandomNumberGenerator.GetBytes(32));
    string verifier = B64Url(RandomNumberGenerator.GetBytes(64));
    // A 64-byte verifier encodes to 86 characters. Its 32-byte hash becomes a 43-character
    // challenge.
    string challenge = B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    using TcpListener listener = new(IPAddress.Loopback, 0);
    listener.Start();
    // Port 0 lets the OS choose a free port. It is read back after Start so the redirect URL can
    // carry it.
    int port = ((IPEndPoint)listener.LocalEndpoint).Port;

    var url = $"{StringTable.GetString117()}{StringTable.GetString118()}{port}{StringTable.GetString119()}{Uri.EscapeDataString(state)}{StringTable.GetString120()}{Uri.EscapeDataString(challenge)}";
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    catch { return false; }

    // Accept loopback connections for up to two minutes until one carries a
    // code; the state it brings must then match the one we generated.
    using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // Either the caller's token or the two-minute limit ends the wait.
    deadline.CancelAfter(TimeSpan.FromMinutes(2));
    string? code = null, gotState = null;
    try {
      // A connection that brings no code is still answered, and the loop waits for the next one
      // until the deadline.
      while (code == null) {
        using TcpClient client = await listener.AcceptTcpClientAsync(deadline.Token);
        (code, gotState) = await ReadRedirectAsync(client).WaitAsync(deadline.Token);
      }
    } catch (OperationCanceledException) { return false; }

    // State is checked only once a code has arrived. A mismatch ends the sign-in instead of
    // waiting for another redirect.
    if (!string.Equals(state, gotState, StringComparison.Ordinal)) {
      return false;  // not the flow we started
    }

    using HttpRequestMessage request = new(HttpMethod.Post, StringTable.GetString121()) {
      Content = new StringContent(JsonSerializer.Serialize(new { code, verifier }), Encoding.UTF8, StringTable.GetString122()),
    };
    using HttpResponseMessage response = await _http.SendAsync(request, ct);
    if (!response.IsSuccessStatusCode) {
      return false;
    }

    using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    JsonElement root = document.RootElement;
    if (!root.TryGetProperty(StringTable.GetString22(), out JsonElement token) || token.GetString() is not { Length: > 0 } value) {
      return false;
    }

    JsonPayload account = new() { json = root.TryGetProperty(StringTable.GetString123(), out JsonElement accountProperty) ? accountProperty : default };
    Save(value, new StoredAccount(Text(StringTable.GetString124(), account), Text(StringTable.GetString125(), account),
                                  Text(StringTable.GetString126(), account), root.TryGetProperty(StringTable.GetString127(), out JsonElement a) && a.ValueKind == JsonValueKind.True, false));
    return true;
  }

  /// <summary>Signs out: removes the stored session on this device.</summary>
  public void SignOut() {
    // A missing file is not an error, and a locked file is left in place.
    try { File.Delete(_accountFile); } catch (IOException) { }
  }

  /// <summary>
  /// Reads the browser's loopback GET request (bounded by total bytes),
  /// answers it, and returns the code + state.
  /// </summary>
  private static async Task<(string? Code, string? State)> ReadRedirectAsync(TcpClient client) {
    NetworkStream stream = client.GetStream();
    StringBuilder raw = new();
    byte[] buffer = new byte[2048];
    // The bound is checked before each read, so the text can pass 65536 characters by up to one
    // buffer (2047 bytes) before the loop stops. A peer that closes early also ends it.
    while (raw.Length < 65536 && !raw.ToString().Contains(StringTable.GetString107())) {
      int read = await stream.ReadAsync(buffer);
      if (read <= 0) {
        break;
      }

      raw.Append(Encoding.ASCII.GetString(buffer, 0, read));
    }

    string[] first = raw.ToString().Split('\n')[0].Split(' ');
    string path = first.Length >= 2 ? first[1] : StringTable.GetString51();
    string? code = null, state = null;
    // Only a path with the expected prefix has its query parsed. Any other path leaves code null,
    // so the caller keeps waiting.
    int i = path.StartsWith(StringTable.GetString108(), StringComparison.Ordinal) ? path.IndexOf('?') : -1;
    if (i >= 0) {
      foreach (string pair in path[(i + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)) {
        int eq = pair.IndexOf('=');
        string k = eq >= 0 ? pair[..eq] : pair;
        // A key with no '=' gets the fallback value. When a key repeats, the last one wins.
        string v = eq >= 0 ? Uri.UnescapeDataString(pair[(eq + 1)..]) : StringTable.GetString51();
        if (k == StringTable.GetString88()) {
          code = v;
        } else if (k == StringTable.GetString109()) {
          state = v;
        }
      }
    }

    bool granted = !string.IsNullOrEmpty(code);
    byte[] body = Encoding.UTF8.GetBytes(granted ? StringTable.GetString111() : StringTable.GetString110());
    // Content-Length is the UTF-8 byte count of the body, not its character count.
    await stream.WriteAsync(Encoding.ASCII.GetBytes($"{StringTable.GetString112()}{(granted ? StringTable.GetString114() : StringTable.GetString113())}{StringTable.GetString115()}{body.Length}{StringTable.GetString116()}"));
    await stream.WriteAsync(body);

    return (code, state);
  }

  /// <summary>
  /// A missing account object is a default JsonElement (not an Object), so every field falls back.
  /// </summary>
  private static string Text(string key, in JsonPayload payload) => payload.json.ValueKind == JsonValueKind.Object && payload.json.TryGetProperty(key, out JsonElement v) ? v.GetString() ?? StringTable.GetString51() : StringTable.GetString51();

  // The session token is DPAPI-protected (per Windows user) and atomically
  // written.
  private static readonly byte[] AccountEntropy = Encoding.UTF8.GetBytes(StringTable.GetString67());

  private readonly string _accountFile;
  private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

  // --- The account store: a DPAPI-protected token plus the profile to show.

  private (string Token, StoredAccount Account)? Load() {
    try {
      if (!File.Exists(_accountFile)) {
        return null;
      }

      Stored? s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_accountFile));
      if (s?.ProtectedToken is not { Length: > 0 } p) {
        return null;
      }

      // Unprotect succeeds only for the same Windows user and the same entropy bytes.
      string token = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(p), AccountEntropy, DataProtectionScope.CurrentUser));
      return (token, s.Account);
    } catch (Exception ex) when (ex is IOException or JsonException or CryptographicException or FormatException or UnauthorizedAccessException) {
      return null;
    }
  }

  private void Save(string token, StoredAccount account) {
    Directory.CreateDirectory(Path.GetDirectoryName(_accountFile)!);
    var protectedToken = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), AccountEntropy, DataProtectionScope.CurrentUser));
    string tmp = _accountFile + StringTable.GetString34();
    File.WriteAllText(tmp, JsonSerializer.Serialize(new Stored(protectedToken, account)));
    // The temp file replaces the old one in a single move, so Load never reads a half-written
    // file.
    File.Move(tmp, _accountFile, overwrite: true);
  }

  /// <summary>
  /// Example: 32 bytes give 44 base64 characters ending in one '=', which trimming leaves at 43.
  /// </summary>
  private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  private sealed record StoredAccount(string Id, string Name, string AvatarUrl, bool IsAdmin, bool IsTester);
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  private sealed record Stored(string ProtectedToken, StoredAccount Account);

  private struct JsonPayload {
    public JsonElement json;
  }
}
