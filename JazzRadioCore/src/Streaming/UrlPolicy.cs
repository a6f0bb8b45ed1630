namespace JazzRadio.Core.Streaming;

/// <summary>
/// Guard for every URL that crosses a process boundary: keeps yt-dlp/ffmpeg away from
/// any non-http scheme (local file, ftp, concat, ...).
/// </summary>
public static class UrlPolicy {
  /// <summary>
  /// Only absolute http or https URLs with a host pass; null, blank and relative values fail.
  /// </summary>
  public static bool IsHttpUrl(string? value) =>
    Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri? uri) &&
    uri.Scheme is "https" or "http" &&
    uri.Host.Length > 0;
}
