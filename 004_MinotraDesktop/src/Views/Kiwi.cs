// Table of hidden view texts: their text is not in the repository, so each getter returns an empty string.
namespace Minotra.Desktop.Views;

/// <summary>Hidden-string table called by the views; every member returns <see cref="string.Empty"/>.</summary>
public static class Kiwi
{
    public static string BUcg6iPTcGD17yNRbWYBG() => string.Empty;
    public static string dDlYNLyUIpFyp92DUQsqN() => string.Empty;
    public static string dQNFOkszJz9Y9KrEhcA9D() => string.Empty;
    public static string EnJ9o7aRFAzokG3iYnR4L() => string.Empty;
    public static string EZ7iT8zM2wfjDJpVtiD9f() => string.Empty;
    public static string Gfj27VJtln4OProDN6zRx() => string.Empty;
    public static string gzv6m09R8p041TiC8ZyGq() => string.Empty;
    public static string Id4stS0_4nEfx6VfTkHud2B() => string.Empty;
    public static string jsqeMCJQfI8cURazU6sMw() => string.Empty;
    public static string OnhasKUnUSjTjiaq5_TC_() => string.Empty;
    public static string oorwBMmz8ecFIlYQePPtC() => string.Empty;
    public static string U3ngnO49ygudo3wS5rwon() => string.Empty;
    public static string u7Lm9JoA_vUJveYt1ntvx() => string.Empty;
}
