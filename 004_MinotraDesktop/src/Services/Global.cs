// Table of named texts.
namespace Minotra.Desktop.Services;

/// <summary>Texts shared by the services.</summary>
public static class Global
{
    public const string Empty = "";
}
