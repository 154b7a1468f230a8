using System.Net.Http;
using System.Windows;
using Telemetry.Core;
using Minotra.Desktop.Hosting;
using Minotra.Desktop.ViewModels;
using Minotra.Domain;
using Talredex.Licensing;

namespace Minotra.Desktop.Services;

/// <summary>
/// Shows the licence window, logs the outcome, updates the plan badge and raises
/// <see cref="StrategyHostContext.LicenceChanged"/>.
/// </summary>
public static class LicenceUi
{
    /// <summary>Shows the Talredex.Licensing sign-in / trial window and updates the plan badge.</summary>
    public static void Show(Window? owner, MainViewModel vm)
    {
        try
        {
            // One account serves both the client and the window, and the token lambdas read it at
            // call time, so a token from sign-in is seen by both.
            var account = new TalredexAccount();
            var lic = new LicenceClient(
                product: "minotra",
                sessionTokenProvider: () => account.SessionToken);
            var win = new LicenceWindow(
                lic,
                discordInviteUrl: AppLinks.DiscordTalredexProvider,
                sessionTokenProvider: () => account.SessionToken,
                signInAsync: () => account.SignInAsync());
            // Owner is only set on a loaded window, so the dialog can still open before the main
            // window is shown.
            if (owner is { IsLoaded: true }) win.Owner = owner;
            win.ShowDialog();
            var result = win.Result;
            AppLog.Info($"Licence: {result.State}");
            // Only the Trial state marks the plan as a trial.
            vm.SetLicenceTrial(result.State == LicenceState.Trial, result.Until);
            StrategyHostContext.LicenceChanged?.Invoke();
        }
        catch (Exception ex)
        {
            // On any failure the plan badge and LicenceChanged are left untouched.
            AppLog.Warn("Si://  MINOTRA — Licensing error: " + ex.Message);
        }
    }
}
