/*
 * Lists the microphone modes: off, always on, or tap to talk.
 */
namespace RadioEncoder.Core.Audio;

public enum MicMode
{
    Off,

    Always,

    TapToTalk,
}
