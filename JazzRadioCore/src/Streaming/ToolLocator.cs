/*
 * Resolves an external tool to a full file path, or returns null. A configured path, trimmed of
 * spaces and quotes, is checked on its own. Otherwise the search directories are tried before the
 * PATH entries, and the first existing file wins.
 */
namespace JazzRadio.Core.Streaming;

/// <summary>
/// Finds an external tool. Order: explicit config path (used alone when given), then the
/// search directories, then the PATH entries.
/// </summary>
public static class ToolLocator {
  public static string? Find(
    string? configuredPath,
    string toolName,
    IEnumerable<string> searchDirs,
    string? pathEnv,
    bool isWindows) {
    if (!String.IsNullOrWhiteSpace(configuredPath)) {
      string candidate = configuredPath.Trim().Trim('"');
      // A configured path that does not exist yields null; there is no fallback to the search.
      return File.Exists(candidate) ? Path.GetFullPath(candidate) : null;
    }

    // On Windows "ffmpeg" is probed as "ffmpeg.exe"; elsewhere the bare name is used.
    string fileName = isWindows ? toolName + ".exe" : toolName;
    IEnumerable<string> pathDirs = (pathEnv ?? String.Empty).Split(
      Path.PathSeparator,
      StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    return searchDirs
      .Concat(pathDirs)
      .Where(dir => !String.IsNullOrWhiteSpace(dir))
      .Select(dir => SafeCombine(dir, fileName))
      .FirstOrDefault(candidate => candidate is not null && File.Exists(candidate));
  }

  /// <summary>
  /// If Path.Combine throws ArgumentException for a malformed entry, that entry becomes null and is
  /// skipped by the filter.
  /// </summary>
  private static string? SafeCombine(string dir, string fileName) {
    try {
      return Path.Combine(dir.Trim('"'), fileName);
    } catch (ArgumentException) {
      return null;
    }
  }
}
