namespace JazzRadio.Core.Playback;

/// <summary>Creates one audio sink for one playback connection.</summary>
public interface IAudioSinkFactory
{
    /// <summary>
    /// A new sink is created for each connection, and the caller disposes it when that connection
    /// ends.
    /// </summary>
    IAudioSink Create(PcmFormat format);
}
