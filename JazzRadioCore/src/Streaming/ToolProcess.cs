namespace JazzRadio.Core.Streaming;

/// <summary>Common plumbing for starting and disposing the external tools.</summary>
internal static class ToolProcess {
  public static System.Diagnostics.ProcessStartInfo CreateStartInfo(
    string exePath,
    IEnumerable<string> args,
    bool redirectStdin = false) {
    // Both outputs are always redirected, so callers must drain stderr as well as stdout or the
    // tool can block on a full pipe.
    var startInfo = new System.Diagnostics.ProcessStartInfo(exePath) {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      RedirectStandardInput = redirectStdin,
      WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
    };
    foreach (string arg in args) {
      startInfo.ArgumentList.Add(arg); // no quoting bugs with spaces or '&' in the URL
    }

    // Tool DLLs sit next to their exe; put that folder at the front of the PATH the tool sees.
    string? toolDir = Path.GetDirectoryName(exePath);
    if (!String.IsNullOrEmpty(toolDir)) {
      // The PATH copied from the current process is extended, not replaced.
      startInfo.Environment.TryGetValue("PATH", out string? path);
      startInfo.Environment["PATH"] =
        String.IsNullOrEmpty(path) ? toolDir : toolDir + Path.PathSeparator + path;
    }
    return startInfo;
  }

  public static void KillQuietly(System.Diagnostics.Process process) {
    try {
      // Kills the whole tree so helper processes the tool spawned do not outlive it.
      if (!process.HasExited) {
        process.Kill(entireProcessTree: true);
      }
    } catch (Exception) {
      // already gone, or never started
    }
  }
}
