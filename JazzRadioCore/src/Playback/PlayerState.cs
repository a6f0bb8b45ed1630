/*
 * Lifecycle phases that RadioPlayer publishes as it streams, retries or fails.
 */
namespace JazzRadio.Core.Playback;

public enum PlayerState
{
    Stopped,
    Resolving,
    Buffering,
    Playing,
    Reconnecting,
    Error,
}
