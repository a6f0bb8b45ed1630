namespace JazzRadio.Core.Playback;

/// <summary>A blocking stream of PCM bytes: one connection that can be decoded and torn down.</summary>
public interface IPcmSource : IDisposable
{
    /// <summary>
    /// Reads PCM bytes. Returns the number of bytes read, or 0 or less once the stream is over.
    /// </summary>
    int Read(byte[] buffer, int offset, int count);
}

/// <summary>Opens a PCM source for a media URL and a wanted output format.</summary>
public interface IPcmSourceFactory
{
    IPcmSource Open(string mediaUrl, PcmFormat format);
}
