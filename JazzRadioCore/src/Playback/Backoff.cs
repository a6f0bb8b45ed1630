/*
 * Computes retry delays that double with each attempt, up to a cap.
 */
namespace JazzRadio.Core.Playback;

public static class Backoff
{
    /// <summary>Delay before retry number <paramref name="attempt"/> (1-based) — doubling, capped.</summary>
    public static TimeSpan Delay(int attempt, TimeSpan baseDelay, TimeSpan maxDelay)
    {
        if (attempt <= 1)
        {
            return baseDelay;
        }

        // Capping the shift at 16 limits the multiplier to 65536. For example, attempt 3 with a 2
        // s base gives 2 s × 4 = 8 s.
        var shift = Math.Min(attempt - 1, 16);
        var ticks = baseDelay.Ticks * (1L << shift);
        return ticks < maxDelay.Ticks ? TimeSpan.FromTicks(ticks) : maxDelay;
    }
}
