namespace JazzRadio.Core.Playback;

/// <summary>Finds the direct audio stream URL behind a radio page.</summary>
public interface IStreamResolver
{
    /// <summary>
    /// Failures are caught by the player and count as a retry. Only MissingToolException stops
    /// retrying.
    /// </summary>
    Task<StreamInfo> ResolveAsync(string pageUrl, CancellationToken ct);
}
