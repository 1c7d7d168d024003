/*
 * Stand-in for NAudio.Wasapi's WasapiLoopbackCapture (NAudio.Wave), compiled into the Core only on
 * non-Windows builds: the stand-in capture of WasapiCapture.cs, reading the WAV file named by
 * RADIOENCODER_SYSTEM_WAV (looped) as the system audio, or silence when it is not set.
 */
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

/// <summary>Captures the stand-in "system audio".</summary>
internal sealed class WasapiLoopbackCapture : WasapiCapture
{
    /// <summary>Environment variable naming the WAV file the stand-in system audio plays.</summary>
    public const string SystemWavVariable = "RADIOENCODER_SYSTEM_WAV";

    public WasapiLoopbackCapture() : base(SystemWavVariable) { }
}
