/*
 * Holds level values written by the audio engine in plain fields and exposes them as observable
 * properties for binding. Poll copies all nine values. The generated setters raise change
 * notifications only when a value actually differs, so polling steady levels sends no updates.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RadioEncoder.Core.Audio;

// UI-facing levels. Poll() copies the raw values the engine thread publishes
// (Peak[] in Mic, System, Music, Master, Jingle, Cue order) into bindable properties.
public partial class Meters : ObservableObject
{
    [ObservableProperty] private float mic;
    [ObservableProperty] private float system;
    [ObservableProperty] private float music;
    [ObservableProperty] private float master;
    [ObservableProperty] private float jingle;
    [ObservableProperty] private float cue;
    [ObservableProperty] private float duck;
    [ObservableProperty]
    private bool gateOpen = true;
    [ObservableProperty] private bool voiceActive;

    internal float[] Peak = new float[6];
    internal float DuckRaw;
    internal bool GateOpenRaw = true;
    internal bool VoiceActiveRaw;

    public void Poll()
    {
        Mic = Peak[0];
        System = Peak[1];
        Music = Peak[2];
        Master = Peak[3];
        Jingle = Peak[4];
        Cue = Peak[5];
        Duck = DuckRaw;
        GateOpen = GateOpenRaw;
        VoiceActive = VoiceActiveRaw;
    }
}
