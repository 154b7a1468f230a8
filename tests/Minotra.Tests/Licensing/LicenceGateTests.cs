/*
 * Checks LicenceClient against a stub server and a fresh temporary cache folder. With no session,
 * the client makes no server call. Refused requests fail with Offline false, while an unreachable
 * server fails with Offline true. A cached token signed with a key created in the test is rejected
 * at load.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Stubs.LicenceServer;
using Talredex.Licensing;
using Xunit;

namespace Minotra.Tests.Licensing;

public sealed class LicenceGateTests : IDisposable
{
    // A session whose first segment carries the account claim; the claim's name comes from the
    // hidden string table, which is empty here.
    private static readonly string Session = Base64Url.EncodeToString("{\"\":\"u1\"}"u8) + ".x";

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, and Dispose deletes
    /// it with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Every client made here reports machine "m1" and the fixed session. The cached-token test
    /// relies on this to match the token's machine field.
    /// </summary>
    private LicenceClient Client(string? url, string? key = null)
        => new(LicenceClient.DefaultProduct, _dir, serverUrl: url, machineId: "m1", publicKeyPem: key,
            sessionTokenProvider: () => Session);

    [Fact]
    public void Without_a_session_Current_is_not_licensed_and_asks_no_server()
    {
        using var server = new RefusingLicenceServer();
        // The account file does not exist in the fresh folder, so the provider has no session
        // token to give.
        var account = new TalredexAccount(Path.Combine(_dir, "account.json"));
        var client = new LicenceClient(LicenceClient.DefaultProduct, _dir, serverUrl: server.Url,
            sessionTokenProvider: () => account.SessionToken);

        Assert.False(client.SignedIn);
        Assert.Equal(LicenceState.None, client.Current().State);
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task Trial_key_and_account_hand_off_are_refused_and_leave_the_state_inactive()
    {
        using var server = new RefusingLicenceServer();
        var client = Client(server.Url);
        Func<Task<LicenceSnapshot>>[] calls =
            [() => client.StartTrialAsync(), () => client.ActivateAsync("KEY-1", Session), () => client.ActivateWithAccountAsync(Session)];

        foreach (var call in calls)
            Assert.False((await Assert.ThrowsAsync<LicenceException>(call)).Offline);
        // There is exactly one request per call, so no call retries.
        Assert.Equal(3, server.Requests);
        Assert.False(client.Current().IsActive);
    }

    [Fact]
    public void Cached_token_not_signed_with_the_shipped_key_is_not_accepted()
    {
        // The key is generated here, so its signature cannot verify against the shipped public
        // key.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Right product and machine, valid for a year, with the status word (empty here) that reads as licensed.
        long until = DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeSeconds();
        string body = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(
            $"{{\"product\":\"{LicenceClient.DefaultProduct}\",\"machine\":\"m1\",\"status\":\"\",\"validUntil\":{until}}}"));
        byte[] sig = ec.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The cache file is named after the product and holds the token as body.signature.
        File.WriteAllText(Path.Combine(_dir, LicenceClient.DefaultProduct), $"{{\"token\":\"{body}.{Base64Url.EncodeToString(sig)}\"}}");

        // Rejection must hold both with the default key and with the shipped PEM passed in
        // explicitly.
        foreach (var client in new[] { Client(null), Client(null, key: LicenceClient.PublicKeyPem) })
        {
            var snap = client.Current();
            Assert.Equal(LicenceState.None, snap.State);
            Assert.NotNull(snap.Message); // rejected by the check, not a missing cache
        }
    }

    /// <summary>
    /// Offline is the flag the caller reads as worth retrying. It must be true for a port nothing
    /// listens on and for the default client.
    /// </summary>
    [Fact]
    public async Task Unreachable_server_is_reported_as_retryable()
    {
        // A closed loopback port, and the app's own client, whose address is empty here.
        foreach (var client in new[] { Client($"http://127.0.0.1:{RefusingLicenceServer.FreePort()}/"), Client(null) })
            Assert.True((await Assert.ThrowsAsync<LicenceException>(() => client.StartTrialAsync())).Offline);
    }
}
