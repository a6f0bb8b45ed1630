namespace JazzRadio.Core.Playback;

/// <summary>The PCM layout of the decoded stream.</summary>
public sealed record PcmFormat(int SampleRate, int Channels) {
  /// <summary>48 kHz stereo s16le, the shared layout.</summary>
  public static PcmFormat Default { get; } = new(48000, 2);

  /// <summary>
  /// Two bytes per sample for s16le, e.g. 48000 × 2 × 2 = 192000 bytes per second.
  /// </summary>
  public int BytesPerSecond => SampleRate * Channels * 2;
}

/// <summary>A tool needed to play is not installed (tools/ copy or PATH).</summary>
public sealed class MissingToolException : Exception {
  public MissingToolException(string toolName) : base($"{toolName} not found") => ToolName = toolName;

  public string ToolName { get; }
}
