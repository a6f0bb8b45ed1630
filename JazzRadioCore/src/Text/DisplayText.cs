using System.Globalization;
using JazzRadio.Core.Playback;

namespace JazzRadio.Core.Text;

/// <summary>Pure formatting helpers for the UI surfaces (marquee, elapsed time, ...).</summary>
public static class DisplayText {
  /// <summary>Gap between the end and the start of the looped titles.</summary>
  public const string MarqueeGap = "   ·   ";

  /// <summary>
  /// The visible window of a text that only shows <paramref name="maxChars"/> characters at a
  /// time. Short texts (<= maxChars) are shown verbatim; longer ones scroll as a loop which
  /// starts at the first window at second 0.
  /// </summary>
  public static string Marquee(string text, int maxChars, double seconds, double charsPerSecond) {
    // Null text comes back as an empty string; a non-positive width or text that already fits is
    // shown without scrolling.
    if (String.IsNullOrEmpty(text) || maxChars <= 0 || text.Length <= maxChars) {
      return text ?? String.Empty;
    }
    string looped = text + MarqueeGap;
    // Negative time or speed counts as zero. E.g. text of 20 chars gives a loop of 27; at 4
    // chars/s after 10 s the offset is 40 % 27 = 13.
    int offset = (int)(Math.Max(0, seconds) * Math.Max(0, charsPerSecond)) % looped.Length;
    // Doubling the loop lets a window that runs past the end wrap into the start without a second
    // substring.
    return (looped + looped).Substring(offset, maxChars);
  }

  /// <summary>M:SS under an hour, H:MM:SS over (the live stream can run for hours).</summary>
  public static string Elapsed(TimeSpan span) {
    // A clock step backwards would otherwise print negative parts, so it shows 0:00.
    if (span < TimeSpan.Zero) {
      span = TimeSpan.Zero;
    }
    // Whole hours are taken from TotalHours so days fold in, e.g. 26 h 5 min 3 s gives "26:05:03".
    if (span.TotalHours >= 1) {
      return String.Format(
        CultureInfo.InvariantCulture,
        "{0}:{1:00}:{2:00}",
        (int)span.TotalHours,
        span.Minutes,
        span.Seconds);
    }
    return String.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", span.Minutes, span.Seconds);
  }

  /// <summary>Whole-number volume percentage out of a 0..1 volume, e.g. "35%".</summary>
  public static string Percent(float volume) =>
    String.Format(
      CultureInfo.InvariantCulture,
      "{0}%",
      (int)Math.Round(VolumeCurve.Clamp(volume) * 100));

  /// <summary>Short caption for the current playback state.</summary>
  public static string StateLabel(PlayerStatus status) => status.State switch {
    PlayerState.Stopped => "OFF",
    PlayerState.Resolving => "TUNING IN...",
    PlayerState.Buffering => "BUFFERING...",
    PlayerState.Playing => status.Stream?.IsLive == true ? "LIVE" : "PLAYING",
    PlayerState.Reconnecting => "RECONNECTING...",
    PlayerState.Error => "ERROR",
    _ => String.Empty,
  };

  /// <summary>The channel under the title, which doubles as the error text when something broke.</summary>
  public static string Subtitle(PlayerStatus status, DateTimeOffset now) {
    // While reconnecting the error only replaces the channel when one was recorded; otherwise the
    // channel stays visible.
    if (status.State == PlayerState.Error
        || (status.State == PlayerState.Reconnecting && status.LastError != null)) {
      return status.LastError ?? String.Empty;
    }
    string channel = status.Stream?.Channel ?? String.Empty;
    // Elapsed time is only appended while playing with a known start.
    if (status.State != PlayerState.Playing || status.PlayingSince == null) {
      return channel;
    }
    string elapsed = Elapsed(now - status.PlayingSince.Value);
    // With no channel the separator is left out and only the time shows.
    return channel.Length == 0 ? elapsed : $"{channel}  ·  {elapsed}";
  }

  /// <summary>The marquee headline.</summary>
  public static string Title(PlayerStatus status) =>
    status.State == PlayerState.Stopped ? "Radio is off" : status.Stream?.Title ?? "Searching for signal...";
}
