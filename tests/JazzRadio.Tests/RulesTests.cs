/*
 * Unit tests for the pure rule helpers of JazzRadio.Core. They cover yt-dlp output parsing and
 * tool arguments, URL and tool-path policy, display text and marquee, panel geometry and art,
 * reconnect backoff, volume, key names and hotkey polling. Each test calls static helpers or a
 * fresh dispatcher directly, with no server or process.
 */
using JazzRadio.Core.Input;
using JazzRadio.Core.Layout;
using JazzRadio.Core.Playback;
using JazzRadio.Core.Streaming;
using JazzRadio.Core.Text;
using Xunit;

namespace JazzRadio.Tests;

public sealed class RulesTests
{
    [Fact]
    public void YtDlpOutputTakesTheLastFourLinesAndCleansThem()
    {
        // Only the last four non-blank lines count, so the leading "[generic]" line and the
        // trailing CRLF blanks are dropped. The title loses its trailing timestamp, "NA" becomes
        // an empty channel, and "True" sets IsLive.
        var info = YtDlpOutput.Parse("[generic] extra\r\nSmooth Jazz 2026-07-16 01:55\r\nNA\r\nTrue\r\nhttps://cdn.test/a.m3u8\r\n\r\n");
        Assert.Equal(new StreamInfo("Smooth Jazz", "", "https://cdn.test/a.m3u8", true), info);
        // An "NA" title falls back to "Unknown stream".
        Assert.Equal("Unknown stream", YtDlpOutput.Parse("NA\nChan\nFalse\nhttp://h/x").Title);
        // A non-http URL or fewer than four lines raises FormatException rather than giving
        // partial info.
        Assert.Throws<FormatException>(() => YtDlpOutput.Parse("t\nc\nFalse\nfile:///etc/passwd"));
        Assert.Throws<FormatException>(() => YtDlpOutput.Parse("t\nc\nhttp://h/x"));
    }

    [Fact]
    public void ToolArgumentsAskForTheParsedFieldsAndStereo48kPcm()
    {
        var ytDlp = YtDlpResolver.BuildArguments("-x");
        // The URL comes last, after "--", so a value starting with "-" is taken as the URL and not
        // as an option.
        Assert.Equal(new[] { "--", "-x" }, ytDlp.TakeLast(2));
        // The value after each "--print" must equal PrintTemplates in order, which keeps the
        // printed lines aligned with what Parse expects.
        Assert.Equal(YtDlpOutput.PrintTemplates, ytDlp.Where((_, i) => i > 0 && ytDlp[i - 1] == "--print"));

        var ffmpeg = string.Join(" ", FfmpegPcmSourceFactory.BuildArguments("http://h/x", PcmFormat.Default));
        // ffmpeg must emit raw signed 16-bit little-endian stereo PCM at 48000 Hz on stdout, with
        // video disabled.
        Assert.EndsWith("-i http://h/x -vn -f s16le -acodec pcm_s16le -ac 2 -ar 48000 pipe:1", ffmpeg);
    }

    /// <summary>
    /// Surrounding whitespace is trimmed before the check. Other schemes, relative paths and null
    /// are rejected.
    /// </summary>
    [Theory]
    [InlineData(" https://host/watch?v=1 ", true)]
    [InlineData("http://127.0.0.1:8765/radio.mp3", true)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("ftp://host/a", false)]
    [InlineData("/relative/path", false)]
    [InlineData(null, false)]
    public void OnlyHttpUrlsPass(string? url, bool expected) => Assert.Equal(expected, UrlPolicy.IsHttpUrl(url));

    [Fact]
    public void ToolLocatorUsesTheConfiguredPathAloneThenSearchDirsThenPath()
    {
        var first = Directory.CreateTempSubdirectory().FullName;
        var second = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(first, "ffmpeg.exe"), "");
        File.WriteAllText(Path.Combine(second, "ffmpeg.exe"), "");
        // PATH starts with an empty entry, which has to be skipped.
        var path = Path.PathSeparator + second;

        // A blank configured path is ignored, and so is an empty search directory. The first real
        // search directory wins over PATH.
        Assert.Equal(Path.Combine(first, "ffmpeg.exe"), ToolLocator.Find(" ", "ffmpeg", new[] { "", first }, path, true));
        // When no search directory has the tool, the lookup falls back to PATH.
        Assert.Equal(Path.Combine(second, "ffmpeg.exe"), ToolLocator.Find(null, "ffmpeg", new[] { "/nowhere" }, path, true));
        // With the last argument false, the ffmpeg.exe files are not matched, so nothing is found.
        Assert.Null(ToolLocator.Find(null, "ffmpeg", new[] { first }, path, false));
        // A configured path that does not exist gives null, even though a search directory holds
        // the tool.
        Assert.Null(ToolLocator.Find("/nowhere/ffmpeg.exe", "ffmpeg", new[] { first }, path, true));
        // A configured value is trimmed and unquoted, and it overrides the search directories.
        Assert.Equal(Path.Combine(second, "ffmpeg.exe"),
            ToolLocator.Find($" \"{second}/ffmpeg.exe\" ", "ffmpeg", new[] { first }, path, true));
    }

    [Fact]
    public void DisplayTextShowsStateChannelElapsedOrError()
    {
        var since = DateTimeOffset.UnixEpoch;
        var live = new PlayerStatus(PlayerState.Playing, new StreamInfo("T", "Chan", "http://h", true), since);
        Assert.Equal("LIVE", DisplayText.StateLabel(live));
        Assert.Equal("PLAYING", DisplayText.StateLabel(live with { Stream = live.Stream! with { IsLive = false } }));
        // 65 seconds renders as "1:05" after the channel and a dot separator.
        Assert.Equal("Chan  ·  1:05", DisplayText.Subtitle(live, since.AddSeconds(65)));
        // Hours do not wrap at 24, and with an empty channel only the elapsed time is shown.
        Assert.Equal("26:05:03", DisplayText.Subtitle(live with { Stream = live.Stream! with { Channel = "" } }, since + new TimeSpan(26, 5, 3)));
        // A negative elapsed time clamps to "0:00".
        Assert.Equal("0:00", DisplayText.Elapsed(TimeSpan.FromSeconds(-5)));
        // While reconnecting, LastError replaces the subtitle. Without an error only the channel
        // shows, with no elapsed time.
        Assert.Equal("Stream ended", DisplayText.Subtitle(new PlayerStatus(PlayerState.Reconnecting, live.Stream, LastError: "Stream ended"), since));
        Assert.Equal("Chan", DisplayText.Subtitle(new PlayerStatus(PlayerState.Reconnecting, live.Stream), since));
        Assert.Equal("Searching for signal...", DisplayText.Title(new PlayerStatus(PlayerState.Resolving)));
    }

    [Fact]
    public void MarqueeScrollsLongTitlesAsALoop()
    {
        const string text = "0123456789ABCDEFGHIJ";
        // Text that fits the width is returned unchanged and unpadded, whatever the offset.
        Assert.Equal("short", DisplayText.Marquee("short", 10, 99, 4));
        // A negative offset shows the start of the text.
        Assert.Equal("0123456789", DisplayText.Marquee(text, 10, -3, 4));
        Assert.Equal("DEFGHIJ   ", DisplayText.Marquee(text, 10, 10, 4));
        // Fractional offsets are accepted, and the window wraps from the title's end through a dot
        // separator back to its start.
        Assert.Equal(" ·   01234", DisplayText.Marquee(text, 10, 5.5, 4));
    }

    [Fact]
    public void PanelGeometryClampsScaleMarginAndOversizedPlates()
    {
        // A margin below zero becomes 0. A plate larger than the screen is pinned at the origin
        // instead of going negative.
        Assert.Equal(new PanelRect(0, 0, 1020, 312), PanelLayout.Compute(PanelAnchor.BottomRight, 800, 200, -5, 10));
        // A tiny scale is raised to a minimum plate size. BottomLeft places the plate the margin
        // away from the left and bottom edges.
        Assert.Equal(new PanelRect(16, 1080 - 52 - 16, 170, 52), PanelLayout.Compute(PanelAnchor.BottomLeft, 1920, 1080, 16, 0.1f));
        Assert.Equal(new PanelRect(136, 68, 270, 54), PanelLayout.Inner(new PanelRect(100, 50, 1020, 312), 10, 12, 6, 90, 18));
    }

    [Fact]
    public void PanelArtLightsSegmentsAndRestsIdleBars()
    {
        // The level is clamped to 0..1 before scaling, so -1, 0.5 and 2 light 0, 10 and 20 of 20
        // segments.
        Assert.Equal(new[] { 0, 10, 20 }, new[] { -1f, 0.5f, 2f }.Select(v => PanelArt.LitSegments(v, 20)));
        // When not playing, every bar rests at 0.15. When playing, bars stay within 0.15..1.
        Assert.All(PanelArt.SignalLevels(12.3, 5, false), level => Assert.Equal(0.15f, level));
        Assert.All(PanelArt.SignalLevels(12.3, 5, true), level => Assert.InRange(level, 0.15f, 1f));
        Assert.Equal(new[] { true, false, true }, new[] { 0.1, 0.5, 0.9 }.Select(s => PanelArt.Blink(s, 0.8)));
    }

    [Fact]
    public void BackoffDoublesUpToTheCap()
    {
        var delays = Enumerable.Range(0, 8)
            .Select(a => Backoff.Delay(a, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60)).TotalSeconds);
        // Attempts 0 and 1 both give the 2 s base, then the delay doubles until it is capped at 60
        // s from attempt 6.
        Assert.Equal(new[] { 2d, 2, 4, 8, 16, 32, 60, 60 }, delays);
        // A huge attempt number stays at the cap instead of overflowing.
        Assert.Equal(TimeSpan.FromSeconds(60), Backoff.Delay(10_000, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60)));
    }

    [Fact]
    public void VolumeIsClampedRoundedAndQuadratic()
    {
        // The gain is the square of the clamped volume, so 0.5 gives 0.25.
        Assert.Equal(0.25f, VolumeCurve.ToGain(0.5f));
        Assert.Equal(1f, VolumeCurve.ToGain(3f));
        Assert.Equal(0f, VolumeCurve.Clamp(float.NaN));
        // Stepping rounds away float drift, so 0.4 minus 0.05 is exactly 0.35, and a step below
        // zero clamps to 0.
        Assert.Equal(0.35f, VolumeCurve.Step(0.4f, -0.05f));
        Assert.Equal(0f, VolumeCurve.Step(0.02f, -0.05f));
    }

    [Fact]
    public void KeyNamesMapToVirtualKeys()
    {
        // Names are trimmed and matched case-insensitively. NumPad5 and Keypad5 are aliases, and
        // "None" parses to KeyMap.None.
        var names = new[] { " f8 ", "NumPad5", "Keypad5", "Alpha0", "z", "PageDown", "None" };
        Assert.Equal(new[] { 0x77, 0x65, 0x65, 0x30, 0x5A, 0x22, KeyMap.None },
            names.Select(n => KeyMap.TryParse(n, out var key) ? key : -1));
        Assert.False(KeyMap.TryParse("Hyper7", out var unknown));
        // An unknown name returns false and sets the key to KeyMap.None.
        Assert.Equal(KeyMap.None, unknown);
    }

    [Fact]
    public void HotkeysFireOnPressForEveryBoundActionAndRearmWhilePaused()
    {
        var dispatcher = new HotkeyDispatcher(new Dictionary<RadioAction, int>
        {
            [RadioAction.TogglePlay] = 0x76,
            [RadioAction.TogglePanel] = 0x76,
            [RadioAction.VolumeUp] = KeyMap.None,
        });
        var queried = new List<int>();
        bool Down(int key)
        {
            queried.Add(key);
            return true;
        }

        // Two actions bound to the same key both fire on one press. VolumeUp, bound to None, never
        // fires.
        Assert.Equal(new[] { RadioAction.TogglePlay, RadioAction.TogglePanel }, dispatcher.Poll(Down, true));
        // Holding the key down does not fire again.
        Assert.Empty(dispatcher.Poll(Down, true));
        // With the second argument false nothing fires and the key is re-armed, so the next
        // enabled poll fires both actions again.
        Assert.Empty(dispatcher.Poll(Down, false));
        Assert.Equal(2, dispatcher.Poll(Down, true).Count);
        // Keys bound to None are never passed to the key-state callback.
        Assert.DoesNotContain(KeyMap.None, queried);
    }
}
