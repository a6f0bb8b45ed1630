// Stand-in for NAudio.WinMM's WaveOutEvent, the sound card output, off Windows where winmm does not
// exist. After Play its own thread pulls the provider in real time, DesiredLatency / NumberOfBuffers
// milliseconds at a time, until Stop or Dispose, so a buffer in front of it drains as a sound card
// drains it. When WAVEOUT_CAPTURE_FILE names a file, what it plays is written there as WAV.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveOutEvent : IWavePlayer {
  public const string CaptureVariable = "WAVEOUT_CAPTURE_FILE";

  private IWaveProvider? provider;
  private WaveFileWriter? capture;
  private Thread? thread;
  private volatile PlaybackState state = PlaybackState.Stopped;

  public int DesiredLatency { get; set; } = 300;

  public int NumberOfBuffers { get; set; } = 2;

  public float Volume { get; set; } = 1f;

  public PlaybackState PlaybackState => state;

  public WaveFormat OutputWaveFormat => provider?.WaveFormat ?? throw new InvalidOperationException("Not initialized");

  public event EventHandler<StoppedEventArgs>? PlaybackStopped;

  public void Init(IWaveProvider waveProvider) {
    provider = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
    string? path = Environment.GetEnvironmentVariable(CaptureVariable);
    if (!String.IsNullOrEmpty(path)) {
      capture = new WaveFileWriter(path, waveProvider.WaveFormat);
    }
  }

  public void Play() {
    if (provider == null) {
      throw new InvalidOperationException("Must call Init first");
    }
    if (state == PlaybackState.Playing) {
      return;
    }
    state = PlaybackState.Playing;
    thread = new Thread(Drain) { IsBackground = true, Name = "WaveOutEvent" };
    thread.Start();
  }

  public void Pause() {
    if (state == PlaybackState.Playing) {
      state = PlaybackState.Paused;
      Join();
    }
  }

  public void Stop() {
    state = PlaybackState.Stopped;
    Join();
    capture?.Dispose();
    capture = null;
  }

  public void Dispose() => Stop();

  private void Join() {
    if (thread != null && thread != Thread.CurrentThread) {
      thread.Join();
    }
  }

  private void Drain() {
    int sliceMs = Math.Max(1, DesiredLatency / Math.Max(1, NumberOfBuffers));
    var buffer = new byte[provider!.WaveFormat.ConvertLatencyToByteSize(sliceMs)];
    var clock = Stopwatch.StartNew();
    long playedMs = 0;
    Exception? error = null;
    try {
      while (state == PlaybackState.Playing) {
        int read = provider.Read(buffer, 0, buffer.Length);
        if (read <= 0) {
          state = PlaybackState.Stopped;
          break;
        }
        capture?.Write(buffer, 0, read);
        // Sleeps off whatever it is ahead of the wall clock, as a device plays no faster than real time.
        playedMs += sliceMs;
        long ahead = playedMs - clock.ElapsedMilliseconds;
        if (ahead > 0) {
          Thread.Sleep((int)ahead);
        }
      }
    } catch (Exception ex) {
      error = ex;
      state = PlaybackState.Stopped;
    }
    PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
  }
}
