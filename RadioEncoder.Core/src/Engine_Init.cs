/*
 * Brings the audio engine up and keeps it matched to settings and hardware. Init starts audio,
 * records the capture-device list and pushes every setting into the mixer. It subscribes so that
 * any later settings change reapplies all of them, reads battery and network state, and follows
 * network changes. RetryAudio restarts audio after a failed start, and TickAudioRoute restarts it
 * after a change in the capture-device list. The Consume methods give the UI one-shot notices for
 * a low battery and for a device change that was followed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core;

public partial class Engine
{
    public void Init()
    {
        Ready = Audio.Init();
        AudioError = Audio.AudioError;
        CaptureDeviceName = Audio.CaptureDeviceName;
        // Taken at startup so the first TickAudioRoute compares against the devices present then,
        // rather than against an empty list that would look like a change.
        _lastCaptureSignature = CaptureSignature();
        ApplySettings();
        // Any settings change, whatever the property, reapplies the whole set rather than just the
        // changed value.
        _settings.PropertyChanged += (_, _) => ApplySettings();
        RefreshBattery();
        RefreshConnectivity();
        NetworkChange.NetworkAvailabilityChanged += (_, _) => RefreshConnectivity();
    }

    /// <summary>Tries to bring up the audio engine again after a failed start —
    /// e.g. the presenter plugged their headphones in after launching the
    /// app — and restarts it once it is up.</summary>
    public void RetryAudio()
    {
        // Init is tried only while the engine is not up yet. Once Ready is true it stays true, and
        // only Restart runs.
        Ready = Ready || Audio.Init();
        if (Ready)
            Audio.Restart();

        AudioError = Audio.AudioError;
        CaptureDeviceName = Audio.CaptureDeviceName;
    }

    /// <summary>
    /// Copies every mixer-related setting across. Settings are doubles and the mixer takes floats,
    /// hence the casts.
    /// </summary>
    private void ApplySettings()
    {
        var mixer = Audio.Mixer;
        mixer.DuckGainTarget = (float)_settings.DuckLevel;
        mixer.DuckAttackMs = _settings.DuckAttackMs;
        mixer.DuckReleaseMs = _settings.DuckReleaseMs;
        mixer.MicGainValue = (float)_settings.MicGain;
        mixer.GateOn = _settings.GateOn;
        mixer.SetGateThresholdDb((float)_settings.GateThresholdDb);
        mixer.CompOn = _settings.CompressorOn;
        mixer.CompThresholdDb = (float)_settings.CompThresholdDb;
        mixer.CompRatio = (float)_settings.CompRatio;
        mixer.SetCompMakeupDb((float)_settings.CompMakeupDb);
        mixer.EqOn = _settings.EqOn;
        mixer.SetEq((float)_settings.EqHpHz, (float)_settings.EqLowDb, (float)_settings.EqMidDb, (float)_settings.EqMidHz, (float)_settings.EqHighDb);
        mixer.LimiterOn = _settings.LimiterOn;
        mixer.SetLimiterCeilingDb((float)_settings.LimiterCeilingDb);
        mixer.AutoTalkOn = _settings.AutoTalkOn;
        mixer.SetAutoTalkThresholdDb((float)_settings.AutoTalkThresholdDb);
        mixer.AutoTalkHoldMs = _settings.AutoTalkHoldMs;
        mixer.MusicGain = (float)_settings.MusicGain;
        mixer.SystemGainValue = (float)_settings.SystemGain;
        mixer.CrossfadeSeconds = _settings.CrossfadeSeconds;
        mixer.MonitorOn = _settings.MonitorOn;
        mixer.MonitorVolume = (float)_settings.MonitorVolume;
        mixer.MonitorMic = _settings.MonitorMic;
        Audio.DelaySeconds = _settings.SafetyDelaySeconds;
        Audio.AdaptiveBitrateOn = _settings.AdaptiveBitrateOn;
    }

    /// <summary>Whether the screen should be kept awake right now, per the
    /// settings toggle and what's actually running.</summary>
    public bool WantsKeepAwake => _settings.KeepScreenOn &&
        (StreamState == StreamState.Live || MusicState == DeckState.Playing);

    public void Shutdown()
    {
        VideoStream.Dispose();
        Audio.Dispose();
    }

    private void RefreshConnectivity() => HasInternet = NetworkInterface.GetIsNetworkAvailable();

    private void RefreshBattery()
    {
        // A null level means no reading, so the last known level stays (100 at start).
        var level = PowerStatus.Get();
        if (level is not null)
        {
            BatteryLevel = level.Value;
            // Rising back above 20% re-arms the one-shot warning in ConsumeBatteryWarning.
            if (BatteryLevel > 20)
                _batteryWarned = false;
        }
    }

    /// <summary>True if the battery warning should fire now — only once until the battery is back above 20%.</summary>
    public bool ConsumeBatteryWarning()
    {
        if (!_settings.BatteryWarnings || _batteryWarned) return false;
        // Fires only while live and between 1% and 15%; a level of 0 is excluded. Example: live at
        // 12% returns true once, then false until the level goes above 20% and drops again.
        if (StreamState == StreamState.Live && BatteryLevel is > 0 and <= 15)
        {
            _batteryWarned = true;
            return true;
        }
        return false;
    }

    private int _audioRouteChangeEvents;
    private int _lastAudioRouteNoticeSeen;
    private bool _tickingRoute;

    /// <summary>True if an audio-device change was reacted to since this was last called.</summary>
    public bool ConsumeAudioRouteChangeNotice()
    {
        // Compares counters rather than using a flag, so several device changes between calls
        // still produce a single notice.
        if (_lastAudioRouteNoticeSeen == _audioRouteChangeEvents) return false;
        _lastAudioRouteNoticeSeen = _audioRouteChangeEvents;
        return true;
    }

    private List<string> CaptureSignature() => Audio.Devices(true).Select(d => d.Name).ToList();

    private void TickAudioRoute()
    {
        // _tickingRoute stops a nested call from enumerating devices again while a signature is
        // being read.
        if (!Ready || _tickingRoute) return;
        _tickingRoute = true;
        var signature = CaptureSignature();
        _tickingRoute = false;
        // Both order and names count: the same devices listed in a different order is also treated
        // as a change.
        if (signature.SequenceEqual(_lastCaptureSignature)) return;
        _lastCaptureSignature = signature;

        // Only follow the system default; an explicitly chosen device is left alone.
        if (!Audio.UsingDefaultCaptureDevice) return;
        // Restart picks up the new default device. The name and error are copied out for the UI,
        // and the counter raises one route notice.
        Audio.Restart();
        CaptureDeviceName = Audio.CaptureDeviceName;
        AudioError = Audio.AudioError;
        _audioRouteChangeEvents++;
    }
}
