/*
 * Checks a release feed over HTTP for a newer installer and, when asked, downloads, verifies and
 * launches it. CheckAsync fetches one release JSON, rejects drafts, prereleases and versions not
 * above the running assembly's, picks the first matching installer asset and wraps it in an
 * AppUpdate; any failure is logged and yields null. DownloadAndRunAsync streams that asset to a
 * temp folder with progress, checks its size and optional SHA-256, then starts it through the
 * shell. Both share one static HttpClient with a 30-second timeout and fixed default headers.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Telemetry.Core;


#nullable enable
namespace Minotra.Desktop.Services;

public static class UpdateService
{
  public const string PublicRepo = "TalreDexTech/RaceStrategy";
  private const string TagPrefix = "strat-v";
  /// <summary>
  /// Created once and reused by every request, so the headers set in CreateHttp apply to all calls.
  /// </summary>
  private static readonly HttpClient Http = CreateHttp();

  private static HttpClient CreateHttp()
  {
    HttpClient httpClient = new HttpClient()
    {
      Timeout = TimeSpan.FromSeconds(30.0)
    };
    httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(workAnnotations.emptyStringIntern);
    httpClient.DefaultRequestHeaders.Accept.ParseAdd(workAnnotations.CompositeKeyOfArray(24807938U, 24808004U));
    return httpClient;
  }

  public static Version CurrentVersion
  {
    get
    {
      Version? version = typeof (UpdateService).Assembly.GetName().Version;
      // Build is -1 when the assembly version has only two parts; clamping it to 0 and dropping
      // Revision makes 1.4 compare as 1.4.0, like a three-part tag.
      return version == null ? new Version(0, 0, 0) : new Version(version.Major, version.Minor, Math.Max(0, version.Build));
    }
  }

  public static async Task<AppUpdate?> CheckAsync(CancellationToken ct = default)
  {
    try
    {
      using (HttpResponseMessage response = await Http.GetAsync(workAnnotations.CompositeKeyOfArray(24808069U), ct).ConfigureAwait(false))
      {
        if (!response.IsSuccessStatusCode)
          return null;
        ReleaseInfo? release = await JsonSerializer.DeserializeAsync<ReleaseInfo>(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), (JsonSerializerOptions?) null, ct).ConfigureAwait(false);
        if (release == null || release.Draft || release.Prerelease)
          return null;
        Version? version = ParseTag(release.TagName);
        // Only a strictly greater version counts: a tag of 1.4.3 against a running 1.4.3 returns
        // null.
        if (version == null || version <= CurrentVersion)
          return null;
        // Only the first asset passing IsInstaller is used; a release with no assets or no match
        // yields null.
        ReleaseAsset? asset = release.Assets == null ? null : release.Assets.FirstOrDefault(IsInstaller);
        if (asset == null)
          return null;
        string? digest = asset.Digest;
        // When the digest has the expected prefix, the text after its first seven characters is
        // kept as the hex hash; otherwise Sha256 stays null and the download skips hash checking.
        string? sha256Hex = digest == null || !digest.StartsWith(workAnnotations.CompositeKeyOfArray(27422727U), StringComparison.OrdinalIgnoreCase) ? null : digest.Substring(7);
        return new AppUpdate(version, release.TagName, asset.BrowserDownloadUrl, asset.Name, asset.Size, sha256Hex, release.Body ?? workAnnotations.emptyStringIntern, release.HtmlUrl ?? workAnnotations.emptyStringIntern);
      }
    }
    catch (Exception ex)
    {
      // Network, timeout, JSON and cancellation errors all end here, so callers get null rather
      // than an exception.
      AppLog.Info(workAnnotations.CompositeKeyOfArray(27422939U) + ex.Message);
    }
    return null;
  }

  private static bool IsInstaller(ReleaseAsset asset)
  {
    return asset.Name.StartsWith(alz.asu.akb(), StringComparison.OrdinalIgnoreCase) && asset.Name.EndsWith(alz.asu.akC(), StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>Version encoded in a release tag: `strat-v1.4.3` → 1.4.3 (prerelease/unparsable → null).</summary>
  public static Version? ParseTag(string? tag)
  {
    if (tag == null || !tag.StartsWith(workAnnotations.CompositeKeyOfArray(27363884U), StringComparison.OrdinalIgnoreCase))
      return null;
    string versionText = tag.Substring(workAnnotations.CompositeKeyOfArray(27363884U).Length);
    // Any hyphen marks a prerelease suffix, so a tag ending in 1.5.0-beta returns null, as does
    // text Version.TryParse rejects.
    return versionText.Contains('-') || !Version.TryParse(versionText, out Version? result) ? null : result;
  }

  public static async Task DownloadAndRunAsync(
    AppUpdate update,
    IProgress<int>? progress = null,
    CancellationToken ct = default)
  {
    string folder = Path.Combine(Path.GetTempPath(), workAnnotations.CompositeKeyOfArray(27422972U));
    Directory.CreateDirectory(folder);
    string dest = Path.Combine(folder, update.InstallerName);
    // ResponseHeadersRead lets the body stream to disk as it arrives instead of being buffered
    // whole in memory.
    using (HttpResponseMessage httpResponseMessage = await Http.GetAsync(update.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
    {
      httpResponseMessage.EnsureSuccessStatusCode();
      // Content-Length wins over the size the release advertised; when neither is positive, no
      // progress is reported.
      long expected = httpResponseMessage.Content.Headers.ContentLength ?? update.Size;
      await using (Stream stream = await httpResponseMessage.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
      {
        await using (FileStream fileStream = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
        {
          byte[] buffer = new byte[81920];
          long done = 0;
          int read;
          while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
          {
            await fileStream.WriteAsync(new ReadOnlyMemory<byte>(buffer, 0, read), ct).ConfigureAwait(false);
            done += read;
            // Integer percent: 40960 of 81920 bytes reports 50.
            if (expected > 0L)
              progress?.Report((int) (done * 100L / expected));
          }
        }
      }
    }
    // Both checks run after the streams are disposed, so the file is complete; a mismatch throws
    // and the installer is never launched.
    if (update.Size > 0L && new FileInfo(dest).Length != update.Size)
      throw new IOException(workAnnotations.CompositeKeyOfArray(27422998U));
    string? sha256 = update.Sha256;
    if (sha256 != null)
    {
      await using (FileStream fileStream = File.OpenRead(dest))
      {
        if (!Convert.ToHexString(await SHA256.HashDataAsync(fileStream, ct).ConfigureAwait(false)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
          throw new IOException(workAnnotations.CompositeKeyOfArray(27423055U));
      }
    }
    try
    {
      // Deleting a file named after the installer plus a suffix is best effort; any failure is
      // ignored so it cannot block the launch.
      File.Delete(dest + workAnnotations.CompositeKeyOfArray(27423133U));
    }
    catch
    {
    }
    AppLog.Info(workAnnotations.CompositeKeyOfArray(27423153U) + update.InstallerName);
    ProcessStartInfo startInfo = new ProcessStartInfo(dest)
    {
      UseShellExecute = true,
      Arguments = workAnnotations.CompositeKeyOfArray(27423185U)
    };
    // UseShellExecute opens the file through the shell; the method returns once the process
    // starts, without waiting for it to finish.
    Process.Start(startInfo);
  }

  /// <summary>
  /// Mirrors the release JSON fields CheckAsync reads; absent fields stay null or false.
  /// </summary>
  private sealed class ReleaseInfo
  {
    [JsonPropertyName("tag_name")]
    public string? TagName { get; set; }

    [JsonPropertyName("html_url")]
    public string? HtmlUrl { get; set; }

    [JsonPropertyName("body")]
    public string? Body { get; set; }

    [JsonPropertyName("draft")]
    public bool Draft { get; set; }

    [JsonPropertyName("prerelease")]
    public bool Prerelease { get; set; }

    [JsonPropertyName("assets")]
    public List<ReleaseAsset>? Assets { get; set; }
  }

  /// <summary>
  /// Name and BrowserDownloadUrl default to a non-null string, so IsInstaller can call StartsWith
  /// on them when the JSON omits those fields.
  /// </summary>
  private sealed class ReleaseAsset
  {
    [JsonPropertyName("name")]
    public string Name { get; set; } = workAnnotations.emptyStringIntern;

    [JsonPropertyName("browser_download_url")]
    public string BrowserDownloadUrl { get; set; } = workAnnotations.emptyStringIntern;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("digest")]
    public string? Digest { get; set; }
  }
}
