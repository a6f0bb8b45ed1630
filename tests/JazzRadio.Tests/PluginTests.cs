using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using JazzRadio.Core.Input;
using JazzRadio.Core.Playback;
using JazzRadio.Plugin;
using UnityEngine;
using Xunit;
using RadioPlugin = JazzRadio.Plugin.Plugin;

namespace JazzRadio.Tests;

public sealed class PluginTests
{
    // Connections to this address are refused: the player runs, but no site is asked.
    private const string LocalStream = "Url = http://127.0.0.1:9/radio.mp3";

    [Fact]
    public void LoadOnAFreshFolderWritesTheDefaultsAndEndsInErrorWithoutTools()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // With PATH holding only the temp folder, neither tool can be found.
        Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
        try
        {
            using var game = new Game(null);
            Assert.Contains("yt-dlp: NOT FOUND; ffmpeg: NOT FOUND", game.Log);
            Assert.Contains("## Music volume, 0..1. Saved automatically.\n# Default value: 0.4\nVolume = 0.4", game.Config);
            Assert.Contains("TogglePanel = F8", game.Config);

            Wait.Until(() => game.Player.Status.State == PlayerState.Error, TimeSpan.FromSeconds(5));
            Assert.Contains("yt-dlp not found", game.Frame());
            Assert.Contains("● ERROR", game.Frame());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void BadUrlsAndKeyNamesFallBackWithAWarning()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "radio.cfg");
        // The file has a non-http URL, an unknown key name and a valid NumPad9.
        File.WriteAllText(file, "[Stream]\nUrl = file:///etc/passwd\n[Keys]\nTogglePlay = Hyper7\nVolumeUp = NumPad9\n");
        var warnings = new List<string>();

        var settings = RadioSettings.Bind(new ConfigFile(file, false), warnings.Add);

        Assert.Equal(RadioSettings.DefaultUrl, settings.StreamUrl);
        Assert.Equal(0x76, settings.Keys[RadioAction.TogglePlay]);
        // NumPad9 parses (NumPad5 is 0x65), so only the URL and Hyper7 cause warnings.
        Assert.Equal(0x69, settings.Keys[RadioAction.VolumeUp]);
        Assert.Equal(2, warnings.Count);
    }

    [Fact]
    public void AFrameDrawsThePanelAtItsAnchor()
    {
        using var game = new Game("[Stream]", LocalStream, "AutoPlay = false", "[UI]", "Anchor = BottomRight");

        EngineLoop.RunFrame();

        var header = EngineLoop.LastFrame[0];
        Assert.Equal("JAZZ RADIO", header.Text);
        // A 340 × 104 plate 16 in from the bottom-right corner, with the header inset 12, 6: x =
        // 1576, y = 966.
        Assert.Equal((1920 - 340 - 16 + 12, 1080 - 104 - 16 + 6), (header.Rect.x, header.Rect.y));
        Assert.Equal(new[] { "JAZZ RADIO", "● OFF", "Radio is off", "", "► PLAY", "40%" },
            EngineLoop.LastFrame.Select(l => l.Text));
    }

    [Fact]
    public void ClicksTogglePlaybackAndSetTheVolume()
    {
        using var game = new Game("[Stream]", LocalStream, "AutoPlay = false", "[UI]", "Anchor = TopLeft");

        // A queued click is handled on the next frame only.
        EngineLoop.Click(40, 100);
        game.Frame();
        Assert.True(game.Player.IsRunning);
        Assert.Contains("■ STOP", game.Frame());

        EngineLoop.Click(40, 100);
        game.Frame();
        Assert.False(game.Player.IsRunning);
        Assert.Contains("► PLAY", game.Frame());

        // The slider spans 206 pixels from x = 98, so a click three quarters along it sets 0.75.
        EngineLoop.Click(98 + (0.75f * 206), 100);
        game.Frame();
        Assert.Equal(0.75f, game.Player.Volume);
        Assert.Contains("75%", game.Frame());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UnloadOrDestroyStopsThePlayerAndFlushesTheVolume(bool unload)
    {
        using var game = new Game("[Stream]", LocalStream, "[UI]", "Anchor = TopLeft");
        // AutoPlay is left at its default here, and the player is already running after Load.
        Assert.True(game.Player.IsRunning);
        EngineLoop.Click(98 + (0.5f * 206), 100);
        game.Frame();

        if (unload)
        {
            game.Plugin.Unload();
        }
        else
        {
            EngineLoop.Quit();
        }

        Assert.False(game.Player.IsRunning);
        // Unload and destroy both write the pending volume without waiting for the quiet second.
        Assert.Contains("Volume = 0.5\n", game.Config);
    }

    [Fact]
    public void HotkeysToggleAndPeekThePanelAndStepTheVolume()
    {
        using var game = new Game("[Stream]", LocalStream, "AutoPlay = false", "[UI]", "ShowPanel = false");
        // With ShowPanel off, a frame draws no labels.
        Assert.Empty(game.Frame());

        // Held across several frames, the key fires once.
        Press(0x76, game.Frame, game.Frame);
        Assert.True(game.Player.IsRunning);
        Assert.Contains("JAZZ RADIO", game.Frame());

        Press(0x76, game.Frame);
        Assert.False(game.Player.IsRunning);

        Press(0x77, game.Frame);
        Press(0x77, game.Frame);
        Assert.Empty(game.Frame());
        Press(0x77, game.Frame);
        Assert.Contains("JAZZ RADIO", game.Frame());

        Press(0x21, game.Frame);
        Assert.Equal(0.45f, game.Player.Volume);
        Press(0x22, game.Frame);
        Assert.Equal(0.4f, game.Player.Volume);
    }

    [Fact]
    public void AVolumeChangeIsSavedAfterAQuietSecondAndReadBack()
    {
        // VolumeDown is unbound, so the 0x22 press changes nothing and the volume stays at 0.45.
        using var game = new Game("[Stream]", LocalStream, "AutoPlay = false", "[Keys]", "VolumeDown = None");

        Press(0x21, game.Frame);
        Press(0x22, game.Frame);
        Assert.Equal(0.45f, game.Player.Volume);
        // The file still holds the old value until a second passes with no change.
        Assert.Contains("Volume = 0.4\n", game.Config);

        // Just over the quiet second. The save happens on the next frame.
        Thread.Sleep(1100);
        game.Frame();
        Assert.Contains("Volume = 0.45\n", game.Config);
        Assert.Equal(0.45f, RadioSettings.Bind(new ConfigFile(Game.ConfigFile, false), _ => { }).Volume);
    }

    private static void Press(int key, params Func<string[]>[] frames)
    {
        // Flag 0 presses the key and flag 2 (KEYEVENTF_KEYUP) releases it. These are real system
        // key events.
        keybd_event((byte)key, 0, 0, UIntPtr.Zero);
        foreach (var frame in frames)
        {
            frame();
        }

        keybd_event((byte)key, 0, 2, UIntPtr.Zero);
        // One frame after the release lets the dispatcher see the key as up and rearm it.
        frames[0]();
    }

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);

    /// <summary>The plug-in loaded as the mod loader loads it, in a fresh game folder.</summary>
    private sealed class Game : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly TextWriter previousOut = Console.Out;
        private readonly StringWriter log = new();

        public Game(params string[]? config)
        {
            // Each game gets its own fresh current directory, so configs do not carry between
            // tests.
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
            if (config is not null)
            {
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                File.WriteAllLines(ConfigFile, config);
            }

            // Synchronized because log lines may come from the player's thread as well as the
            // test's.
            Console.SetOut(TextWriter.Synchronized(log));
            Plugin = new RadioPlugin();
            Plugin.Load();
            // The player is read from a private field of the controller, because no public member
            // exposes it.
            Player = (RadioPlayer)typeof(RadioController)
                .GetField("player", BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(RadioBehaviour.Controller)!;
        }

        public RadioPlugin Plugin { get; }
        public RadioPlayer Player { get; }
        public string Log => log.ToString();
        public static string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, RadioPlugin.Guid + ".cfg");
        public string Config => File.ReadAllText(ConfigFile);

        public string[] Frame()
        {
            EngineLoop.RunFrame();
            return EngineLoop.LastFrame.Select(l => l.Text).ToArray();
        }

        public void Dispose()
        {
            // Unload comes first and Quit after it, as the theory test runs each path on its own.
            Plugin.Unload();
            EngineLoop.Quit();
            Console.SetOut(previousOut);
            Environment.CurrentDirectory = previousDirectory;
        }
    }
}
