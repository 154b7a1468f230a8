// Table of named server addresses.
namespace Minotra.Desktop.Services;

/// <summary>The suite's web server, which serves the game icons.</summary>
public static class Backend
{
    public const string BaseUrl = "https://api.example";
}
