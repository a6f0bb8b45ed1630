/*
 * Starts ffmpeg to decode an http(s) media URL into raw interleaved s16le PCM on stdout, and
 * exposes that pipe as a readable source. The factory checks that an ffmpeg path is known and the
 * URL scheme is allowed, then builds the argument vector and hands it to the source. The source
 * owns the process from start until Dispose, and forwards non-blank stderr lines to the log
 * callback.
 */
using System.Globalization;
using JazzRadio.Core.Playback;

namespace JazzRadio.Core.Streaming;

/// <summary>Decodes the stream into raw PCM with ffmpeg.</summary>
public sealed class FfmpegPcmSourceFactory : IPcmSourceFactory {
  private readonly string? ffmpegPath;
  private readonly Action<string> log;

  public FfmpegPcmSourceFactory(string? ffmpegPath, Action<string> log) {
    this.ffmpegPath = ffmpegPath;
    this.log = log ?? throw new ArgumentNullException(nameof(log));
  }

  /// <summary>The ffmpeg command line used to decode the media URL into interleaved s16le PCM.</summary>
  public static IReadOnlyList<string> BuildArguments(string mediaUrl, PcmFormat format) =>
    new[] {
      "-hide_banner",
      "-nostdin",
      "-loglevel",
      "error",
      "-reconnect",
      "1",
      "-reconnect_streamed",
      "1",
      "-reconnect_delay_max",
      "5",
      "-protocol_whitelist",
      "https,http,tls,tcp,crypto,hls",
      "-i",
      mediaUrl,
      "-vn",
      "-f",
      "s16le",
      "-acodec",
      "pcm_s16le",
      "-ac",
      format.Channels.ToString(CultureInfo.InvariantCulture),
      "-ar",
      format.SampleRate.ToString(CultureInfo.InvariantCulture),
      "pipe:1",
    };

  /// <summary>
  /// Throws MissingToolException when no ffmpeg path was found and ArgumentException for non-http
  /// URLs. Otherwise the process is already running when this returns.
  /// </summary>
  public IPcmSource Open(string mediaUrl, PcmFormat format) {
    if (ffmpegPath == null) {
      throw new MissingToolException("ffmpeg");
    }
    if (!UrlPolicy.IsHttpUrl(mediaUrl)) {
      throw new ArgumentException("Media URL must be an http(s) URL", nameof(mediaUrl));
    }
    return new FfmpegPcmSource(ffmpegPath, BuildArguments(mediaUrl, format), log);
  }
}

/// <summary>The raw PCM pipe of one ffmpeg run.</summary>
internal sealed class FfmpegPcmSource : IPcmSource {
  private readonly System.Diagnostics.Process process;
  private readonly Stream output;
  private readonly Action<string> log;
  /// <summary>
  /// 0 while live and 1 once disposed, flipped atomically so cleanup runs at most once even across
  /// threads.
  /// </summary>
  private int disposed;

  public FfmpegPcmSource(string ffmpegPath, IEnumerable<string> args, Action<string> log) {
    this.log = log;
    process = new System.Diagnostics.Process {
      StartInfo = ToolProcess.CreateStartInfo(ffmpegPath, args),
    };
    process.ErrorDataReceived += OnStderr;
    try {
      if (!process.Start()) {
        throw new InvalidOperationException("Failed to start ffmpeg");
      }
      // Drained while playing so a chatty ffmpeg can never block on its stderr pipe.
      process.BeginErrorReadLine();
      // Stdout is taken as the raw byte stream, because PCM is binary and must not pass through
      // the text reader.
      output = process.StandardOutput.BaseStream;
    } catch {
      // On a failed start the handler is detached and the process killed and disposed before
      // rethrowing, so a half-built source never leaves ffmpeg running.
      process.ErrorDataReceived -= OnStderr;
      ToolProcess.KillQuietly(process);
      process.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Returns 0 (end of data) after disposal, or when the pipe errors or is closed. A killed or
  /// crashed ffmpeg therefore looks like a normal end of stream to the reader.
  /// </summary>
  public int Read(byte[] buffer, int offset, int count) {
    if (Volatile.Read(ref disposed) != 0) {
      return 0;
    }
    try {
      return output.Read(buffer, offset, count);
    } catch (IOException) {
      return 0;
    } catch (ObjectDisposedException) {
      return 0;
    }
  }

  public void Dispose() {
    if (Interlocked.Exchange(ref disposed, 1) != 0) {
      return;
    }
    process.ErrorDataReceived -= OnStderr;
    // Kills the whole process tree if it is still running. A concurrent Read then sees the flag or
    // a closed-pipe exception and returns 0.
    ToolProcess.KillQuietly(process);
    process.Dispose();
  }

  private void OnStderr(object sender, System.Diagnostics.DataReceivedEventArgs e) {
    // e.Data is null once stderr closes; this check drops that along with blank lines.
    if (!String.IsNullOrWhiteSpace(e.Data)) {
      log("ffmpeg: " + e.Data);
    }
  }
}
