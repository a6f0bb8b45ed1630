namespace JazzRadio.Core.Playback;

/// <summary>The resolved, playable form of a stream URL.</summary>
public sealed record StreamInfo(string Title, string Channel, string MediaUrl, bool IsLive);
