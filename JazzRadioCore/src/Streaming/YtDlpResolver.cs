using JazzRadio.Core.Playback;

namespace JazzRadio.Core.Streaming;

/// <summary>Runs yt-dlp to resolve a webpage URL into real stream metadata.</summary>
public sealed class YtDlpResolver : IStreamResolver {
  private readonly string? ytDlpPath;
  private readonly TimeSpan timeout;

  public YtDlpResolver(string? ytDlpPath, TimeSpan timeout) {
    this.ytDlpPath = ytDlpPath;
    this.timeout = timeout;
  }

  /// <summary>
  /// The yt-dlp argument vector. Pure of process state so it can be asserted in tests; the
  /// argument order matches <see cref="YtDlpOutput.PrintTemplates"/>.
  /// </summary>
  public static IReadOnlyList<string> BuildArguments(string pageUrl) {
    // --ignore-config keeps a user config from changing the output lines Parse relies on.
    var args = new List<string> {
      "--ignore-config",
      "--no-exec",
      "--no-warnings",
      "--no-playlist",
      "--skip-download",
      "--format", "bestaudio/best",
    };
    foreach (string template in YtDlpOutput.PrintTemplates) {
      args.Add("--print");
      args.Add(template);
    }

    // The separator stops a page URL that begins with a dash from being read as an option.
    args.Add("--");
    args.Add(pageUrl);
    return args;
  }

  public async Task<StreamInfo> ResolveAsync(string pageUrl, CancellationToken ct) {
    if (ytDlpPath == null) {
      throw new MissingToolException("yt-dlp");
    }
    if (!UrlPolicy.IsHttpUrl(pageUrl)) {
      throw new ArgumentException("Stream URL must be an http(s) URL", nameof(pageUrl));
    }

    // Linked so either the caller's token or the timeout stops the wait.
    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeoutCts.CancelAfter(timeout);

    using var process = new System.Diagnostics.Process {
      StartInfo = ToolProcess.CreateStartInfo(ytDlpPath, BuildArguments(pageUrl)),
    };
    if (!process.Start()) {
      throw new InvalidOperationException("Failed to start yt-dlp");
    }

    // Both pipes are read at once, before waiting, so neither fills up and stalls yt-dlp.
    Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
    Task<string> stderrTask = process.StandardError.ReadToEndAsync();
    try {
      await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
    } catch (OperationCanceledException) {
      ToolProcess.KillQuietly(process);
      Observe(stdoutTask);
      Observe(stderrTask);
      // If the caller cancelled, that cancellation is rethrown; only the timeout becomes a
      // TimeoutException.
      ct.ThrowIfCancellationRequested(); // user cancel wins over the clock
      throw new TimeoutException("yt-dlp timed out");
    }

    string stdout = await stdoutTask.ConfigureAwait(false);
    string stderr = await stderrTask.ConfigureAwait(false);
    // A non-zero exit reports the last stderr line instead of parsing partial stdout.
    if (process.ExitCode != 0) {
      throw new InvalidOperationException("yt-dlp failed: " + LastLine(stderr));
    }
    return YtDlpOutput.Parse(stdout);
  }

  /// <summary>
  /// The losing pipe task is abandoned by a throw path; observe its fault
  /// so the orphaned task can never surface as an unobserved exception.
  /// </summary>
  private static void Observe(Task task) => task.ContinueWith(
    t => t.Exception,
    TaskContinuationOptions.NotOnRanToCompletion
      | TaskContinuationOptions.NotOnCanceled
      | TaskContinuationOptions.ExecuteSynchronously);

  /// <summary>The last non-empty line of a tool's stderr.</summary>
  private static string LastLine(string text) =>
    text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "unknown error";
}
