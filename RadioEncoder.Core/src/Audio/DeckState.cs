/*
 * Lists the four states a playback deck can be in.
 */
namespace RadioEncoder.Core.Audio;

public enum DeckState
{
    Stopped,
    Playing,
    Paused,
    Ended,
}
