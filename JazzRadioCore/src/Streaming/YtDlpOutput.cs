using System.Text.RegularExpressions;
using JazzRadio.Core.Playback;

namespace JazzRadio.Core.Streaming;

/// <summary>Pure parsing of the yt-dlp extraction stdout.</summary>
public static class YtDlpOutput {
  /// <summary>One --print template per output line, in the order <see cref="Parse"/> expects.</summary>
  public static readonly string[] PrintTemplates = new string[] {
    "%(title)s",
    "%(channel)s",
    "%(is_live)s",
    "%(url)s",
  };

  /// <summary>
  /// YouTube live titles carry the broadcast start stamped on the end ("... 2026-07-16 01:55");
  /// the player shows its own elapsed time, so that clock is noise.
  /// </summary>
  private static readonly Regex LiveTimestampSuffix =
    new(@"\s+\d{4}-\d{2}-\d{2} \d{2}:\d{2}$", RegexOptions.Compiled);

  /// <summary>
  /// yt-dlp may print other lines before the fixed ones; the last four non-empty lines are
  /// the ones we asked about: title, channel, is_live, url.
  /// </summary>
  public static StreamInfo Parse(string stdout) {
    // Carriage returns are stripped and blank lines dropped before counting, so Windows line
    // endings and trailing newlines do not shift the fields.
    string[] lines = (stdout ?? String.Empty)
      .Replace("\r", String.Empty)
      .Split('\n')
      .Select(l => l.Trim())
      .Where(l => l.Length > 0)
      .ToArray();
    if (lines.Length < PrintTemplates.Length) {
      throw new FormatException($"Unexpected yt-dlp output ({lines.Length} lines)");
    }

    // Taking the tail means extra leading output is ignored; the order must match PrintTemplates.
    string[] fields = lines.Skip(lines.Length - PrintTemplates.Length).ToArray();
    // Index 3 is the url template; a non-http value is rejected because it is later handed to
    // ffmpeg.
    string mediaUrl = fields[3];
    if (!UrlPolicy.IsHttpUrl(mediaUrl)) {
      throw new FormatException("yt-dlp did not return a media URL");
    }

    return new StreamInfo(
      CleanTitle(NullIfNa(fields[0]) ?? "Unknown stream"),
      NullIfNa(fields[1]) ?? String.Empty,
      mediaUrl,
      String.Equals(fields[2], "True", StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>Display title: strips the broadcast start timestamp the live titles carry.</summary>
  public static string CleanTitle(string title) => LiveTimestampSuffix.Replace(title.Trim(), String.Empty);

  /// <summary>yt-dlp prints NA for templates that don't apply (e.g. a missing channel).</summary>
  private static string? NullIfNa(string value) => value == "NA" ? null : value;
}
