namespace JazzRadio.Core.Playback;

/// <summary>Sink for decoded PCM: a jitter buffer feeding one audio output device.</summary>
public interface IAudioSink : IDisposable
{
    /// <summary>PCM currently held, not yet played.</summary>
    TimeSpan Buffered { get; }

    /// <summary>Output gain in [0, 1] (physical amplitude, not user-facing volume).</summary>
    void SetVolume(float volume);

    /// <summary>Appends PCM to the jitter buffer.</summary>
    void Write(byte[] buffer, int offset, int count);

    /// <summary>Starts draining the buffer into the device.</summary>
    void Play();
}
