/*
 * Entry point that BepInEx calls. Load reads settings, locates the yt-dlp and ffmpeg executables,
 * and assembles a RadioPlayer from its resolver, PCM source, audio sink and options. It then wraps
 * the player in a RadioController that the RadioBehaviour component drives each frame. The
 * controller is published through RadioBehaviour's static property before the component is added.
 * It is disposed from Unload, from component destruction or at process exit, whichever comes
 * first.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using JazzRadio.Core.Playback;
using JazzRadio.Core.Streaming;

namespace JazzRadio.Plugin;

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BasePlugin
{
    public const string Guid = "jazzradio.shadowsofdoubt";
    public const string Name = "Jazz Radio";
    public const string Version = "0.0.3";

    private RadioController? controller;

    public override void Load()
    {
        var settings = RadioSettings.Bind(Config, message => Log.LogWarning(message));

        var pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? Paths.PluginPath;
        var installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JazzRadio", "tools");
        // Search order handed to ToolLocator: the per-user tools folder, then a tools subfolder of
        // the plugin, then the plugin folder itself; the PATH value and the Windows flag go in
        // separately.
        var searchDirs = new[] { installDir, Path.Combine(pluginDir, "tools"), pluginDir };
        var path = Environment.GetEnvironmentVariable("PATH");

        var ytDlp = ToolLocator.Find(settings.YtDlpPath, "yt-dlp", searchDirs, path, OperatingSystem.IsWindows());
        var ffmpeg = ToolLocator.Find(settings.FfmpegPath, "ffmpeg", searchDirs, path, OperatingSystem.IsWindows());
        Log.LogInfo($"yt-dlp: {ytDlp ?? "NOT FOUND"}; ffmpeg: {ffmpeg ?? "NOT FOUND"}");
        // Missing tools are only reported and do not stop loading, so the panel and hotkeys still
        // come up.
        if (ytDlp is null || ffmpeg is null)
        {
            Log.LogError(
                $"Put yt-dlp.exe, ffmpeg.exe and deno.exe into {installDir} or add them to PATH (see the mod's README).");
        }

        // ytDlp and ffmpeg may be null here when a tool was not found; the player then ends in
        // Error naming it.
        var player = new RadioPlayer(
            settings.StreamUrl,
            new YtDlpResolver(ytDlp, TimeSpan.FromSeconds(60)),
            new FfmpegPcmSourceFactory(ffmpeg, message => Log.LogWarning(message)),
            new NAudioSinkFactory(),
            RadioPlayerOptions.Default,
            PcmFormat.Default,
            settings.Volume,
            message => Log.LogInfo(message));

        controller = new RadioController(player, settings, message => Log.LogError(message));
        // Set before AddComponent so the component's first Update already finds a controller.
        RadioBehaviour.Controller = controller;
        AddComponent<RadioBehaviour>();

        // Release native audio at process exit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => controller?.Dispose();

        if (settings.AutoPlay)
        {
            player.Start();
        }

        Log.LogInfo($"{Name} {Version} loaded. Stream: {settings.StreamUrl}");
    }

    public override bool Unload()
    {
        RadioBehaviour.Controller = null;
        controller?.Dispose();
        controller = null;
        return true;
    }
}
