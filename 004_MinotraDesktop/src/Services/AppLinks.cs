// Table of named links.
namespace Minotra.Desktop.Services;

/// <summary>Links the app opens.</summary>
public static class AppLinks
{
    /// <summary>The community invite shown in the licence window.</summary>
    public const string DiscordTalredexProvider = "https://community.example/invite";
}
