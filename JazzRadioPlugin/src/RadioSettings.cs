/*
 * Reads the mod's configuration through BepInEx's ConfigFile in five sections, Stream, Audio,
 * Tools, UI and Keys, and returns it as a RadioSettings whose values are fixed after Bind, except
 * volume. Bind checks the stream URL and each key name, warning through the supplied callback and
 * substituting the default on failure. The volume entry itself is kept, so reads and SaveVolume go
 * straight to the config. Because the constructor is private, Bind is the only way to build an
 * instance.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using JazzRadio.Core.Input;
using JazzRadio.Core.Layout;
using JazzRadio.Core.Playback;
using JazzRadio.Core.Streaming;

namespace JazzRadio.Plugin;

/// <summary>
/// Final resolved configuration. A bad stream URL or key name logs a warning and falls back to
/// its default. Volume is persisted back to the same ConfigFile.
/// </summary>
internal sealed class RadioSettings
{
    public const string DefaultUrl = "https://www.youtube.com/watch?v=Dx5qFachd3A";

    /// <summary>
    /// Defines both the four bindable actions and their fallback key names; Bind creates one Keys
    /// entry per pair, so Keys holds exactly these actions.
    /// </summary>
    private static readonly IReadOnlyDictionary<RadioAction, string> DefaultKeys = new Dictionary<RadioAction, string>
    {
        [RadioAction.TogglePlay] = "F7",
        [RadioAction.TogglePanel] = "F8",
        [RadioAction.VolumeUp] = "PageUp",
        [RadioAction.VolumeDown] = "PageDown",
    };

    /// <summary>
    /// Kept as the live entry rather than its value, so SaveVolume writes back to the same config
    /// file and Volume reflects later changes.
    /// </summary>
    private readonly ConfigEntry<float> volume;

    private RadioSettings(
        string streamUrl, bool autoPlay, ConfigEntry<float> volume, float volumeStep,
        string ytDlpPath, string ffmpegPath, bool showPanel, PanelAnchor anchor,
        float margin, float scale, IReadOnlyDictionary<RadioAction, int> keys)
    {
        StreamUrl = streamUrl;
        AutoPlay = autoPlay;
        this.volume = volume;
        VolumeStep = volumeStep;
        YtDlpPath = ytDlpPath;
        FfmpegPath = ffmpegPath;
        ShowPanel = showPanel;
        Anchor = anchor;
        Margin = margin;
        Scale = scale;
        Keys = keys;
    }

    public string StreamUrl { get; }
    public bool AutoPlay { get; }
    /// <summary>
    /// Clamped through VolumeCurve on every read, whatever value the config holds.
    /// </summary>
    public float Volume => VolumeCurve.Clamp(volume.Value);
    public float VolumeStep { get; }
    public string YtDlpPath { get; }
    public string FfmpegPath { get; }
    public bool ShowPanel { get; }
    public PanelAnchor Anchor { get; }
    public float Margin { get; }
    public float Scale { get; }
    public IReadOnlyDictionary<RadioAction, int> Keys { get; }

    public void SaveVolume(float value) => volume.Value = VolumeCurve.Clamp(value);

    public static RadioSettings Bind(ConfigFile config, Action<string> warn)
    {
        var url = config.Bind("Stream", "Url", DefaultUrl,
            "YouTube (or any yt-dlp supported) page URL to play.").Value;
        // Anything UrlPolicy does not accept as http(s) is replaced by DefaultUrl after a warning,
        // so Bind always yields a usable URL string.
        if (!UrlPolicy.IsHttpUrl(url))
        {
            warn($"Stream.Url '{url}' is not an http(s) URL; using default.");
            url = DefaultUrl;
        }

        var autoPlay = config.Bind("Stream", "AutoPlay", true,
            "Start playing when the game loads.").Value;
        // Bound without .Value, unlike the other entries, so the entry object can be passed to the
        // constructor.
        var volume = config.Bind("Audio", "Volume", 0.4f,
            new ConfigDescription("Music volume, 0..1. Saved automatically.",
                new AcceptableValueRange<float>(0f, 1f)));
        // The ranges given here are handed to BepInEx as each entry's acceptable values.
        var volumeStep = config.Bind("Audio", "VolumeStep", 0.05f,
            new ConfigDescription("Volume change per hotkey press.",
                new AcceptableValueRange<float>(0.01f, 0.5f))).Value;

        var ytDlpPath = config.Bind("Tools", "YtDlpPath", string.Empty,
            "Full path to yt-dlp.exe. Empty = auto: %LOCALAPPDATA%\\JazzRadio\\tools, the mod folder, then PATH.").Value;
        var ffmpegPath = config.Bind("Tools", "FfmpegPath", string.Empty,
            "Full path to ffmpeg.exe. Empty = auto: %LOCALAPPDATA%\\JazzRadio\\tools, the mod folder, then PATH.").Value;

        var showPanel = config.Bind("UI", "ShowPanel", true, "Show the player panel on start.").Value;
        var anchor = config.Bind("UI", "Anchor", PanelAnchor.BottomLeft,
            "Screen corner for the panel.").Value;
        var margin = config.Bind("UI", "Margin", 16f,
            new ConfigDescription("Distance from the screen edge, pixels.",
                new AcceptableValueRange<float>(0f, 500f))).Value;
        var scale = config.Bind("UI", "Scale", 1f,
            new ConfigDescription("Panel size multiplier.",
                new AcceptableValueRange<float>(0.5f, 3f))).Value;

        var keys = new Dictionary<RadioAction, int>();
        foreach (var (action, fallbackName) in DefaultKeys)
        {
            // Entry names come from the action names, e.g. Keys.VolumeUp defaulting to PageUp.
            var name = config.Bind("Keys", action.ToString(), fallbackName,
                "Key name: F1-F24, A-Z, 0-9, Keypad0-9, PageUp, PageDown, Home, End, Insert, Delete, Minus, Equals, ... or None.").Value;
            if (!KeyMap.TryParse(name, out var code))
            {
                warn($"Keys.{action} '{name}' is not a known key; using {fallbackName}.");
                // Parses this action's default name, such as F7 for TogglePlay, into the code
                // stored below.
                KeyMap.TryParse(fallbackName, out code);
            }
            keys[action] = code;
        }

        return new RadioSettings(url, autoPlay, volume, volumeStep, ytDlpPath, ffmpegPath,
            showPanel, anchor, margin, scale, keys);
    }
}
