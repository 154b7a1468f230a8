using System.Diagnostics;
using System.Windows;
using Talredex.Licensing;

namespace Minotra.Desktop.Hosting;

/// <summary>
/// The licence window: shows the licence state and lets the user sign in with Discord, start the
/// trial or activate a key. <see cref="Result"/> holds the latest state; the caller lets the app
/// start only when it is active.
/// </summary>
public partial class LicenceWindow : Window
{
    private readonly LicenceClient _client;
    private readonly string? _discordInviteUrl;
    private readonly Func<string?>? _sessionTokenProvider;
    private readonly Func<Task<bool>>? _signInAsync;

    /// <param name="client">The licence client that every action goes through.</param>
    /// <param name="productTitle">The product name shown in the title; MINOTRA when null.</param>
    /// <param name="discordInviteUrl">The Discord invite; the link is hidden when null or empty.</param>
    /// <param name="sessionTokenProvider">Reads the account's sign-in session at call time.</param>
    /// <param name="signInAsync">Runs the Discord sign-in; the button is hidden when null.</param>
    public LicenceWindow(LicenceClient client, string? productTitle = null, string? discordInviteUrl = null,
        Func<string?>? sessionTokenProvider = null, Func<Task<bool>>? signInAsync = null)
    {
        InitializeComponent();
        _client = client;
        _discordInviteUrl = discordInviteUrl;
        _sessionTokenProvider = sessionTokenProvider;
        _signInAsync = signInAsync;
        var product = productTitle ?? "MINOTRA";
        Title = $"{product} licence";
        HeadingText.Text = product;
        SignInButton.Visibility = signInAsync is null ? Visibility.Collapsed : Visibility.Visible;
        DiscordLink.Visibility = string.IsNullOrEmpty(discordInviteUrl) ? Visibility.Collapsed : Visibility.Visible;
        Result = client.Current();
        ShowResult();
    }

    /// <summary>The latest licence state: the client's current one, then the outcome of each action.</summary>
    public LicenceSnapshot Result { get; private set; }

    private async void SignIn_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!await _signInAsync!()) throw new InvalidOperationException("Discord sign-in did not complete.");
        // Signed in now, so a licence cached for this account counts; otherwise ask the server to
        // hand the account's licence to this machine.
        Result = _client.Current();
        ShowResult();
        return Result.IsActive ? Result : await _client.ActivateWithAccountAsync(_sessionTokenProvider?.Invoke());
    });

    private async void StartTrial_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => _client.StartTrialAsync());

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0)
        {
            ShowError("Enter a licence key.");
            return;
        }
        await RunAsync(() => _client.ActivateAsync(key, _sessionTokenProvider?.Invoke()));
    }

    /// <summary>Runs one licence action with the window busy; an active result closes the window.</summary>
    private async Task RunAsync(Func<Task<LicenceSnapshot>> action)
    {
        SetBusy(true);
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            Result = await action();
            ShowResult();
            if (Result.IsActive) Close();
        }
        catch (Exception ex)
        {
            var message = ex.Message.Length > 0 ? ex.Message : "The licence server refused the request.";
            ShowError(ex is LicenceException { Offline: true } ? $"{message} Check the connection and try again." : message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ShowResult()
    {
        StateText.Text = Result.State switch
        {
            LicenceState.Trial => "Trial active",
            LicenceState.TrialExpired => "Trial ended",
            LicenceState.Licensed => "Licensed",
            LicenceState.OfflineGrace => "Licensed (offline grace period)",
            LicenceState.Revoked => "Licence revoked",
            LicenceState.VersionOutdated => "This version is out of date: please update",
            LicenceState.Dev => "Developer unlock",
            _ => "Not activated",
        };
        UntilText.Text = Result.Until is { } until ? $"Until {until.LocalDateTime:d}" : "";
        UntilText.Visibility = Result.Until is null ? Visibility.Collapsed : Visibility.Visible;
        MessageText.Text = !string.IsNullOrEmpty(Result.Message) ? Result.Message
            : _client.SignedIn ? "" : LicenceClient.SignInMessage;
        PortalLink.Visibility = string.IsNullOrEmpty(Result.PortalUrl) ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.Content = Result.IsActive ? "Continue" : "Close";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetBusy(bool busy)
    {
        BusyText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.IsEnabled = TrialButton.IsEnabled = ActivateButton.IsEnabled = KeyBox.IsEnabled = !busy;
    }

    private void Discord_Click(object sender, RoutedEventArgs e) => OpenLink(_discordInviteUrl);

    private void Portal_Click(object sender, RoutedEventArgs e) => OpenLink(Result.PortalUrl);

    private void OpenLink(string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { ShowError($"Could not open the browser: {ex.Message}"); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
