/*
 * Immutable record describing one available release: version, tag, optional installer download
 * details, checksum, notes and page link.
 */
using System.Net.Http;
using System.Text.Json;

namespace Minotra.Desktop.Services;

public sealed record AppUpdate(Version Version, string Tag, string? InstallerUrl, string? InstallerName, long Size, string? Sha256, string Notes, string PageUrl);
