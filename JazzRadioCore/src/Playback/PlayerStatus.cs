namespace JazzRadio.Core.Playback;

/// <summary>Everything the UI needs to render.</summary>
public sealed record PlayerStatus(
  PlayerState State,
  StreamInfo? Stream = null,
  DateTimeOffset? PlayingSince = null,
  string? LastError = null) {
  public static PlayerStatus Stopped { get; } = new(PlayerState.Stopped, null, null, null);

  /// <summary>Any state other than off and a surfaced, unrecovered error.</summary>
  public bool IsActive => State != PlayerState.Stopped && State != PlayerState.Error;
}
