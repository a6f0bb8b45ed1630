/*
 * Plays decoded 16-bit PCM through NAudio. The factory builds one sink per format. Write queues
 * bytes into a 15-second buffer, a volume stage scales the samples, and a WaveOutEvent pulls from
 * that chain once Play is called.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace JazzRadio.Core.Playback;

/// <summary>The production sink (NAudio WaveOutEvent).</summary>
public sealed class NAudioSinkFactory : IAudioSinkFactory {
  public IAudioSink Create(PcmFormat format) => new NAudioSink(format);
}

internal sealed class NAudioSink : IAudioSink {
  private readonly BufferedWaveProvider buffer;
  private readonly VolumeSampleProvider volumeProvider;
  private readonly WaveOutEvent output;

  public NAudioSink(PcmFormat format) {
    // ReadFully makes an empty buffer yield silence rather than end playback. Overflow drops
    // incoming bytes instead of throwing.
    buffer = new BufferedWaveProvider(new WaveFormat(format.SampleRate, 16, format.Channels)) {
      BufferDuration = TimeSpan.FromSeconds(15), // headroom
      DiscardOnBufferOverflow = true, // runaway-buffer backstop
      ReadFully = true,
    };
    volumeProvider = new VolumeSampleProvider(buffer.ToSampleProvider());
    output = new WaveOutEvent { DesiredLatency = 200, NumberOfBuffers = 3 };
    // The output is initialised with the volume stage, so SetVolume takes effect on the next
    // pulled block.
    output.Init(volumeProvider, false);
  }

  public TimeSpan Buffered => buffer.BufferedDuration;

  public void SetVolume(float volume) => volumeProvider.Volume = volume;

  public void Write(byte[] data, int offset, int count) => buffer.AddSamples(data, offset, count);

  public void Play() => output.Play();

  public void Dispose() {
    output.Stop();
    output.Dispose();
  }
}
