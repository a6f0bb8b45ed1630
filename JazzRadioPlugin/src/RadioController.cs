/*
 * Tick runs once per Unity frame and turns polled hotkeys into player, panel-visibility and volume
 * changes, then flushes a delayed volume save. Draw runs once per IMGUI event, lays out the panel
 * and forwards its clicks and slider moves to the player. Both share one Stopwatch as the time
 * base for the three-second peek window and the one-second save debounce. Dispose may be reached
 * several times but does its work only once.
 */
using System;
using System.Diagnostics;
using System.Threading;
using JazzRadio.Core.Input;
using JazzRadio.Core.Layout;
using JazzRadio.Core.Playback;
using JazzRadio.Core.Streaming;
using Object = UnityEngine.Object;

namespace JazzRadio.Plugin;

/// <summary>
/// Glue between Unity IMGUI and the core: hotkey polling, display model, panel action routing,
/// volume persistence. Tick/Draw are non-blocking and exception-guarded.
/// </summary>
internal sealed class RadioController : IDisposable
{
    private static readonly TimeSpan PeekDuration = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan VolumeSaveDelay = TimeSpan.FromSeconds(1);

    private readonly RadioPlayer player;
    private readonly RadioSettings settings;
    private readonly Action<string> logError;
    private readonly HotkeyDispatcher hotkeys;
    private readonly RadioPanel panel;
    private readonly Stopwatch clock = Stopwatch.StartNew();

    private bool panelVisible;
    /// <summary>
    /// While the panel is hidden, Draw still shows it until the clock passes this time; zero means
    /// no peek is running.
    /// </summary>
    private TimeSpan peekUntil = TimeSpan.Zero;
    /// <summary>
    /// Pending volume-save deadline; null when nothing is waiting to be written.
    /// </summary>
    private TimeSpan? volumeSaveAt;
    private string? lastError;
    private int disposedFlag;

    public RadioController(RadioPlayer player, RadioSettings settings, Action<string> logError)
    {
        this.player = player;
        this.settings = settings;
        this.logError = logError;
        hotkeys = new HotkeyDispatcher(settings.Keys);
        panel = new RadioPanel(settings.Scale);
        panelVisible = settings.ShowPanel;
    }

    private bool IsDisposed => Volatile.Read(ref disposedFlag) != 0;

    public void Tick()
    {
        if (IsDisposed)
        {
            return;
        }

        Guard(() =>
        {
            foreach (var action in hotkeys.Poll(Win32Keyboard.IsDown, Win32Keyboard.IsGameFocused()))
            {
                Handle(action);
            }

            // Each volume change pushes the deadline one second ahead, so presses at 0.0s, 0.3s
            // and 0.6s write the config once, at 1.6s.
            if (volumeSaveAt is { } dueAt && clock.Elapsed >= dueAt)
            {
                volumeSaveAt = null;
                settings.SaveVolume(player.Volume);
            }
        });
    }

    public void Draw()
    {
        if (IsDisposed || (!panelVisible && !(clock.Elapsed < peekUntil)))
        {
            return;
        }

        Guard(() =>
        {
            var rect = PanelLayout.Compute(
                settings.Anchor, UnityEngine.Screen.width, UnityEngine.Screen.height,
                settings.Margin, settings.Scale);

            var input = panel.Draw(rect, player.Status, player.Volume, clock.Elapsed.TotalSeconds, DateTimeOffset.UtcNow);
            if (input.TogglePlayClicked)
            {
                player.Toggle();
            }

            if (input.NewVolume is { } value)
            {
                ChangeVolume(value);
            }
        });
    }

    public void Dispose()
    {
        // Only the first caller proceeds; the behaviour's OnDestroy, Unload and the process-exit
        // handler can all reach here.
        if (Interlocked.Exchange(ref disposedFlag, 1) != 0)
        {
            return;
        }

        try
        {
            // Writes a save that the debounce had not yet flushed.
            if (volumeSaveAt.HasValue)
            {
                settings.SaveVolume(player.Volume);
            }

            player.Dispose();
        }
        catch (Exception ex)
        {
            logError("Jazz Radio shutdown error: " + ex.Message);
        }
    }

    private void Handle(RadioAction action)
    {
        switch (action)
        {
            case RadioAction.TogglePlay:
                player.Toggle();
                Peek();
                break;
            case RadioAction.TogglePanel:
                panelVisible = !panelVisible;
                // Cancels any running peek so hiding the panel takes effect at once.
                peekUntil = TimeSpan.Zero;
                break;
            case RadioAction.VolumeUp:
                ChangeVolume(VolumeCurve.Step(player.Volume, settings.VolumeStep));
                Peek();
                break;
            case RadioAction.VolumeDown:
                ChangeVolume(VolumeCurve.Step(player.Volume, -settings.VolumeStep));
                Peek();
                break;
        }
    }

    private void ChangeVolume(float value)
    {
        player.SetVolume(value);
        volumeSaveAt = clock.Elapsed + VolumeSaveDelay;
    }

    private void Peek()
    {
        if (!panelVisible)
        {
            peekUntil = clock.Elapsed + PeekDuration;
        }
    }

    private void Guard(Action body)
    {
        try
        {
            body();
        }
        catch (Exception ex)
        {
            var signature = ex.GetType().Name + ": " + ex.Message;
            // Only the most recent signature is kept, so an error repeating every frame is logged
            // once, but two alternating errors are each logged every time.
            if (signature != lastError)
            {
                lastError = signature;
                logError($"Jazz Radio UI error: {ex}");
            }
        }
    }
}
