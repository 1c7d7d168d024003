/*
 * Captures the microphone and optional system audio through WASAPI into the mixer's rings, plays
 * the mix on an output device, and runs one background worker that MP3-encodes the delayed mix
 * into a tee. The same tee is handed to the stream client and can also carry the recording file.
 * Device open, close and automatic reconnect share the selected indices and the single mixer.
 * StartStream and StartRecord each call EnsureWorker; the worker runs while either is wanted, and
 * StopWorkerIfIdle cancels it once both are off. Highlight clips use their own encoder and file
 * and read HighlightRing on a separate async loop.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core.Audio;

/// <summary>
/// One entry returned by Devices. Index is the position in the active-endpoint list at enumeration
/// time and is the value SelectDevice expects; Id stays internal to the engine.
/// </summary>
public sealed class AudioDeviceInfo
{
    public required int Index { get; init; }
    public required string Name { get; init; }
    public required bool IsDefault { get; init; }
    internal string Id { get; init; } = "";
}

public sealed class AudioEngine : IDisposable
{
    public const int SampleRate = 44100;
    public const int Channels = 2;
    /// <summary>
    /// Samples per channel in one MPEG-1 Layer III frame. The worker and the highlight loop encode
    /// whole multiples of it, e.g. 4 × 1152 = 4608 frames per catch-up chunk.
    /// </summary>
    private const int EncodeFrames = 1152;

    public MixerEngine Mixer { get; }
    public StreamClient Stream { get; }
    public string AudioError { get; private set; } = "";
    public bool HasPlayback { get; private set; }
    public bool HasMicrophone { get; private set; }
    /// <summary>
    /// -1 means no explicit choice: ResolveDevice returns null for it, and the system default
    /// device is opened.
    /// </summary>
    public bool UsingDefaultCaptureDevice => _selectedCaptureIndex == -1;
    public string CaptureDeviceName { get; private set; } = "";

    private readonly MMDeviceEnumerator _enumerator = new();
    private int _selectedCaptureIndex = -1;
    private int _selectedPlaybackIndex = -1;

    private WasapiCapture? _micCapture;
    private CaptureIntake? _micIntake;
    private WasapiLoopbackCapture? _loopCapture;
    private CaptureIntake? _loopIntake;
    private WasapiOut? _output;

    private Mp3Encoder? _encoder;
    private int _recordBitrate;
    /// <summary>
    /// Sink for the worker's encoder. The constructor passes the same instance to StreamClient, and
    /// SetFileTarget attaches or detaches the recording file.
    /// </summary>
    private readonly TeeOutputStream _tee = new();
    public TeeOutputStream Tee => _tee;
    private FileStream? _recordFile;
    /// <summary>
    /// Guards _recordFile, RecordBytes and _recordStartedAt between the start/stop methods and the
    /// worker task.
    /// </summary>
    private readonly Lock _recordLock = new();
    public bool Recording { get; private set; }
    /// <summary>
    /// Reports zero whenever Recording is false, even if a start time is still stored.
    /// </summary>
    public double RecordSeconds =>
        _recordStartedAt.HasValue && Recording
            ? (DateTimeOffset.Now - _recordStartedAt.Value).TotalSeconds
            : 0;
    public long RecordBytes { get; private set; }
    private DateTimeOffset? _recordStartedAt;

    private CancellationTokenSource? _workerCts;
    private Task? _workerTask;
    /// <summary>
    /// Source the worker encodes from while the encoder ring holds less than one frame beyond the
    /// delay window. Its size is given as SampleRate * 2.
    /// </summary>
    public FloatRingBuffer FillerRing { get; } = new(Channels, SampleRate * 2);
    /// <summary>
    /// Read on every worker pass and clamped there to 0–30 s, so a change takes effect on the next
    /// pass.
    /// </summary>
    public int DelaySeconds { get; set; }
    /// <summary>
    /// False while the encoder ring holds fewer frames than the delay window; the worker recomputes
    /// it on every pass.
    /// </summary>
    public bool DelayReady { get; private set; } = true;

    // Adaptive bitrate: under sustained outgoing backlog the stream encoder's bitrate steps
    // down one rung per ~1.5 s, and back up one rung after 90 s of a clean link (no backlog).
    private static readonly int[] AdaptiveLadder = [96, 64, 48];
    public bool AdaptiveBitrateOn { get; set; }
    public int EffectiveBitrateKbps { get; private set; }
    public double CurrentBacklogMs { get; private set; }
    /// <summary>
    /// Nominal stream bitrate from the last StartStream. The adaptive ladder only uses rungs below
    /// this value.
    /// </summary>
    private int _streamBitrate = 128;
    private int _adaptiveStepIndex = -1; // -1 == off (use nominal)
    /// <summary>
    /// Start times of the current unbroken run above 2500 ms or below 300 ms of backlog; null when
    /// no such run is in progress.
    /// </summary>
    private DateTimeOffset? _adaptiveOverSince;
    private DateTimeOffset? _adaptiveUnderSince;

    /// <summary>Seconds of content currently waiting in the delay buffer.</summary>
    public double DelayBufferedSeconds => Mixer.EncoderRing.AvailableFrames / (double)SampleRate;

    /// <summary>Discards everything buffered in the delay ring.</summary>
    public void Dump()
    {
        // Dropping every frame restarts the delay warm-up. DelayReady is true at once only when no
        // delay is configured; otherwise the worker sets it again once the ring refills.
        Mixer.EncoderRing.Drop(Mixer.EncoderRing.AvailableFrames);
        DelayReady = DelaySeconds <= 0;
    }

    // One-off highlight capture: a separate MP3 fed from HighlightRing (pre-roll + live
    // mix), independent of streaming/recording.
    public bool CapturingHighlight { get; private set; }
    public double HighlightRemainingSeconds { get; private set; }
    public string? HighlightResultPath { get; private set; }
    public bool HighlightFailed { get; private set; }
    public void ClearHighlightResult() { HighlightResultPath = null; HighlightFailed = false; }

    /// <summary>
    /// Ignored while a capture is already running. The loop starts without being awaited and
    /// reports its result through HighlightResultPath or HighlightFailed, which
    /// ClearHighlightResult resets. Pre-roll is clamped to 0–60 s, a negative post time becomes 0,
    /// and a bitrate of 0 or less becomes 128 kbps.
    /// </summary>
    public void StartHighlightCapture(string path, int preSeconds, int postSeconds, int bitrateKbps)
    {
        if (CapturingHighlight) return;
        CapturingHighlight = true;
        HighlightFailed = false;
        HighlightResultPath = null;
        HighlightRemainingSeconds = postSeconds;
        _ = HighlightCaptureLoopAsync(
            path,
            Math.Clamp(preSeconds, 0, 60),
            Math.Max(postSeconds, 0),
            bitrateKbps > 0 ? bitrateKbps : 128);
    }

    private async Task HighlightCaptureLoopAsync(string path, int preSeconds, int postSeconds, int bitrateKbps)
    {
        FileStream? file = null;
        Mp3Encoder? enc = null;
        try
        {
            file = File.Create(path);
            enc = new Mp3Encoder(file, SampleRate, Channels, bitrateKbps);
            // Pre-roll: what the ring already holds.
            int preFrames = Math.Min(preSeconds * SampleRate, Mixer.HighlightRing.AvailableFrames);
            // The pre-roll is the newest audio: anything older in the ring is dropped first.
            Mixer.HighlightRing.Drop(Mixer.HighlightRing.AvailableFrames - preFrames);
            // Pre-roll is limited to what the ring holds. Asking for 10 s (441000 frames) while
            // 200000 are available encodes 200000.
            if (preFrames > 0) EncodeHighlightFrames(enc, preFrames);

            DateTimeOffset deadline = DateTimeOffset.Now.AddSeconds(postSeconds);
            while (DateTimeOffset.Now < deadline)
            {
                HighlightRemainingSeconds = Math.Max(0, (deadline - DateTimeOffset.Now).TotalSeconds);
                int avail = Mixer.HighlightRing.AvailableFrames;
                // Each pass takes only whole 1152-frame multiples. With 3000 available, 2304 are
                // encoded and 696 wait for the next pass.
                if (avail >= EncodeFrames)
                    EncodeHighlightFrames(enc, (avail / EncodeFrames) * EncodeFrames);
                // The countdown and the ring are checked every 50 ms until the deadline passes.
                await Task.Delay(50);
            }
            // Final flush of whatever arrived since the last pass.
            int tail = Mixer.HighlightRing.AvailableFrames;
            // Unlike the loop, this accepts a remainder of any size.
            if (tail > 0) EncodeHighlightFrames(enc, tail);
            // Set only after every encode has finished; any exception above leaves it null and
            // sets HighlightFailed instead.
            HighlightResultPath = path;
        }
        catch
        {
            HighlightFailed = true;
        }
        finally
        {
            // The encoder is disposed before the file it writes to. The null checks cover a
            // failure in File.Create or in the encoder constructor.
            enc?.Dispose();
            file?.Dispose();
            CapturingHighlight = false;
            HighlightRemainingSeconds = 0;
        }
    }

    /// <summary>
    /// Rungs are filtered to those below the nominal rate, so the step index counts down from
    /// there. Nominal 128 gives [96, 64, 48] and index 1 yields 64. Nominal 64 gives [48]. Nominal
    /// 48 or less gives an empty ladder, so the nominal rate is always used.
    /// </summary>
    private int EffectiveBitrate()
    {
        if (_adaptiveStepIndex >= 0 && AdaptiveBitrateOn)
        {
            int[] ladder = AdaptiveLadder.Where(k => k < _streamBitrate).ToArray();
            if (_adaptiveStepIndex < ladder.Length) return ladder[_adaptiveStepIndex];
        }
        return _streamBitrate;
    }

    /// <summary>
    /// Called once per worker pass. Backlog above 2500 ms held for 1.5 s moves one rung down,
    /// capped at the last rung. Backlog below 300 ms held for 90 s moves one rung up, as far as -1.
    /// Anything in between resets both timers, so only an unbroken run counts. Example: nominal 128
    /// with three sustained overloads steps through 96, 64 and 48.
    /// </summary>
    private void AdjustAdaptiveBitrate(double backlogMs)
    {
        // When adaptive bitrate is off or nothing is streaming, this falls back to the nominal
        // rate and forgets running timers, so re-enabling starts from the top.
        if (!_streamWanted || !AdaptiveBitrateOn)
        {
            _adaptiveStepIndex = -1;
            _adaptiveOverSince = _adaptiveUnderSince = null;
            return;
        }
        DateTimeOffset now = DateTimeOffset.Now;
        if (backlogMs > 2500)
        {
            _adaptiveUnderSince = null;
            _adaptiveOverSince ??= now;
            if ((now - _adaptiveOverSince.Value).TotalSeconds >= 1.5)
            {
                int[] ladder = AdaptiveLadder.Where(k => k < _streamBitrate).ToArray();
                if (_adaptiveStepIndex + 1 < ladder.Length) _adaptiveStepIndex++;
                _adaptiveOverSince = now; // require another sustained window before the next step
            }
        }
        else if (backlogMs < 300)
        {
            _adaptiveOverSince = null;
            _adaptiveUnderSince ??= now;
            if (_adaptiveStepIndex >= 0 && (now - _adaptiveUnderSince.Value).TotalSeconds >= 90)
            {
                _adaptiveStepIndex--;
                _adaptiveUnderSince = now;
            }
        }
        else
        {
            _adaptiveOverSince = _adaptiveUnderSince = null;
        }
    }

    /// <summary>
    /// Reads exactly the given number of frames from HighlightRing. Each float becomes a
    /// little-endian signed 16-bit sample: 0.5 gives 16383, and values beyond ±1 are clamped, e.g.
    /// 1.2 gives 32767.
    /// </summary>
    private void EncodeHighlightFrames(Mp3Encoder enc, int frames)
    {
        int floatCount = frames * Channels;
        var f = new float[floatCount];
        Mixer.HighlightRing.Read(f, frames);
        var p = new byte[floatCount * 2];
        for (int i = 0; i < floatCount; i++)
        {
            short s = (short)Math.Clamp(f[i] * 32767f, -32768f, 32767f);
            p[i * 2] = (byte)(s & 0xFF);
            p[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        enc.EncodePcm16(p, p.Length);
    }

    /// <summary>
    /// Stream is built on the same tee the worker's encoder writes into. No device is opened until
    /// Init.
    /// </summary>
    public AudioEngine()
    {
        Mixer = new MixerEngine(SampleRate, Channels);
        Stream = new StreamClient(_tee);
    }

    /// <summary>
    /// Opens the output and the microphone. The result reflects only the output; a missing
    /// microphone shows up in HasMicrophone and AudioError.
    /// </summary>
    public bool Init()
    {
        AudioError = "";
        HasPlayback = OpenOutput();
        HasMicrophone = OpenMic();
        return HasPlayback;
    }

    /// <summary>
    /// Stream and recording stop first, which lets the worker be cancelled. Then the microphone,
    /// loopback and output close, and the enumerator is disposed last.
    /// </summary>
    public void Shutdown()
    {
        StopStream();
        StopRecord();
        CloseMic();
        CloseLoopback();
        CloseOutput();
        _enumerator.Dispose();
    }

    /// <summary>
    /// Reopens the output and microphone with the currently selected indices; system-audio loopback
    /// is left as it is. RecoverDevices calls this after its delay.
    /// </summary>
    public bool Restart()
    {
        CloseMic();
        CloseOutput();
        HasPlayback = OpenOutput();
        HasMicrophone = OpenMic();
        return HasPlayback;
    }

    /// <summary>
    /// AudioError is set at once. A single background task waits 750 ms, reopens the devices and
    /// clears the error only if the output came back. Failures reported during that window only
    /// update the message.
    /// </summary>
    private void RecoverDevices(string message)
    {
        AudioError = message;
        // Only one reconnect task at a time.
        if (Interlocked.Exchange(ref _recovering, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(750);
                if (Restart()) AudioError = "";
            }
            catch (Exception ex)
            {
                AudioError = "Audio devices unavailable (" + ex.Message + ")";
            }
            finally
            {
                Interlocked.Exchange(ref _recovering, 0);
            }
        });
    }

    /// <summary>
    /// Holds 1 while a reconnect task is pending. It is swapped atomically because both the output
    /// and the microphone stop events can call RecoverDevices.
    /// </summary>
    private int _recovering;

    // Enumeration, name + active-index lookup

    public List<AudioDeviceInfo> Devices(bool capture)
    {
        // Lists active endpoints in enumeration order; each entry's index is the value
        // SelectDevice and ResolveDevice work with.
        var dataFlow = capture ? DataFlow.Capture : DataFlow.Render;
        using var collection = _enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active);
        string? defaultId = null;
        // If the default lookup throws, defaultId stays null and no entry is marked default.
        try { defaultId = _enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Console).ID; }
        catch { }
        var list = new List<AudioDeviceInfo>();
        int index = 0;
        foreach (var d in collection)
        {
            list.Add(new AudioDeviceInfo
            {
                Index = index++,
                Name = d.FriendlyName,
                Id = d.ID,
                IsDefault = d.ID == defaultId,
            });
        }
        return list;
    }

    /// <summary>
    /// Only stores the index. It takes effect the next time OpenOutput or OpenMic runs, for example
    /// through Restart.
    /// </summary>
    public void SelectDevice(bool capture, int index)
    {
        if (capture) _selectedCaptureIndex = index;
        else _selectedPlaybackIndex = index;
    }

    /// <summary>
    /// Re-enumerates active endpoints and picks by position. -1 or an index past the end gives
    /// null, and the callers then open the system default.
    /// </summary>
    private MMDevice? ResolveDevice(bool capture, int index)
    {
        if (index < 0) return null;
        var dataFlow = capture ? DataFlow.Capture : DataFlow.Render;
        using var collection = _enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active);
        var devices = collection.ToList();
        return index < devices.Count ? devices[index] : null;
    }

    /// <summary>
    /// Opens in shared mode with 40 ms latency; the explicit-device constructor also requests event
    /// sync. The mixer is the output's source, so playback pulls the mix.
    /// </summary>
    private bool OpenOutput()
    {
        CloseOutput();
        WasapiOut? output = null;
        try
        {
            var dev = ResolveDevice(false, _selectedPlaybackIndex);
            output = dev is not null
                ? new WasapiOut(dev, AudioClientShareMode.Shared, true, 40)
                : new WasapiOut(AudioClientShareMode.Shared, 40);
            output.PlaybackStopped += (s, e) =>
            {
                // WasapiOut also fires PlaybackStopped with Exception == null when we Stop()
                // it ourselves (restart, device switch), so only react to actual failures
                // of the current output.
                if (e.Exception is null || !ReferenceEquals(s, _output)) return;
                RecoverDevices("Audio output stopped (" + e.Exception.Message + ") — reconnecting…");
            };
            output.Init(Mixer);
            output.Play();
            // _output is assigned only after Play succeeds, so the stop handler's identity check
            // ignores any earlier or half-opened instance.
            _output = output;
            return true;
        }
        catch (Exception ex)
        {
            AudioError = "No audio output device (" + ex.Message + ")";
            output?.Dispose();
            return false;
        }
    }

    private void CloseOutput()
    {
        // Stop may throw on a device that has already gone; disposal and clearing still happen.
        try { _output?.Stop(); } catch { }
        _output?.Dispose();
        _output = null;
    }

    /// <summary>
    /// Each DataAvailable buffer goes through a CaptureIntake built from the device's own format
    /// plus SampleRate and Channels, and is pushed into the mixer's MicRing.
    /// </summary>
    private bool OpenMic()
    {
        CloseMic();
        try
        {
            var dev = ResolveDevice(true, _selectedCaptureIndex);
            var capture = dev is not null
                ? new WasapiCapture(dev)
                : new WasapiCapture();
            var intake = new CaptureIntake(capture.WaveFormat, SampleRate, Channels);
            // The fields are set before StartRecording so the RecordingStopped identity check
            // already recognises this capture.
            _micCapture = capture;
            _micIntake = intake;
            capture.DataAvailable += (_, e) => intake.Push(e.Buffer, e.BytesRecorded, Mixer.MicRing);
            capture.RecordingStopped += (s, e) =>
            {
                if (e.Exception is null || !ReferenceEquals(s, _micCapture)) return;
                RecoverDevices("Microphone stopped (" + e.Exception.Message + ") — reconnecting…");
            };
            capture.StartRecording();
            // The name comes from the chosen device or, for the default, from a fresh
            // default-endpoint lookup that yields an empty string on failure.
            CaptureDeviceName = dev?.FriendlyName ?? TryGetDefaultCaptureName();
            return true;
        }
        catch (Exception ex)
        {
            AudioError = "Microphone unavailable (" + ex.Message + ")";
            CaptureDeviceName = "";
            return false;
        }
    }

    private string TryGetDefaultCaptureName()
    {
        try { return _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).FriendlyName; }
        catch { return ""; }
    }

    private void CloseMic()
    {
        try { _micCapture?.StopRecording(); } catch { }
        _micCapture?.Dispose();
        _micCapture = null;
        // The DataAvailable handler captured its own intake reference, so clearing the field does
        // not detach it.
        _micIntake = null;
    }

    // Loopback (system audio)

    public bool SetSystemAudioEnabled(bool on)
    {
        // The mixer flag is set first and reset to false if capture cannot start, so the mixer is
        // not left expecting system audio with no loopback running. Turning it on while loopback
        // already runs just returns true.
        Mixer.SystemEnabled = on;
        if (!on)
        {
            CloseLoopback();
            return true;
        }
        if (_loopCapture is not null) return true;
        try
        {
            _loopCapture = new WasapiLoopbackCapture();
            _loopIntake = new CaptureIntake(_loopCapture.WaveFormat, SampleRate, Channels);
            // The parameterless loopback capture records the default render device; its own intake
            // pushes into SystemRing.
            _loopCapture.DataAvailable += (_, e) => _loopIntake!.Push(e.Buffer, e.BytesRecorded, Mixer.SystemRing);
            _loopCapture.StartRecording();
            return true;
        }
        catch (Exception ex)
        {
            AudioError = "System audio capture unavailable (" + ex.Message + ")";
            CloseLoopback();
            Mixer.SystemEnabled = false;
            return false;
        }
    }

    private void CloseLoopback()
    {
        try { _loopCapture?.StopRecording(); } catch { }
        _loopCapture?.Dispose();
        _loopCapture = null;
        _loopIntake = null;
    }

    // Stream / record

    private bool _streamWanted;

    /// <summary>
    /// The nominal bitrate is stored before the worker starts, so its first pass already picks the
    /// right rate. EnsureWorker runs before Stream.Start.
    /// </summary>
    public void StartStream(StreamConfig cfg)
    {
        _streamWanted = true;
        _streamBitrate = cfg.BitrateKbps;
        EnsureWorker();
        Stream.Start(cfg);
    }

    /// <summary>
    /// _streamWanted is cleared first so StopWorkerIfIdle sees the new state. The worker keeps
    /// running if a recording is active.
    /// </summary>
    public void StopStream()
    {
        _streamWanted = false;
        Stream.Stop();
        StopWorkerIfIdle();
    }

    /// <summary>Returns 0 ok, -2 open failed. bitrateKbps &lt;= 0 uses 128 kbps; while
    /// streaming, the stream's bitrate applies.</summary>
    public int StartRecord(string path, int bitrateKbps)
    {
        // Any running recording is closed first, so each call starts a fresh file. The bitrate
        // given here applies only while not streaming.
        StopRecord();
        _recordBitrate = bitrateKbps > 0 ? bitrateKbps : 128;
        FileStream f;
        try { f = File.Create(path); }
        catch { return -2; }
        using (_recordLock.EnterScope())
        {
            _recordFile = f;
            RecordBytes = 0;
            _recordStartedAt = DateTimeOffset.Now;
        }
        // Recording must be true before EnsureWorker, because the worker loop exits at once when
        // neither flag is set.
        Recording = true;
        EnsureWorker();
        _tee.SetFileTarget(_recordFile);
        return 0;
    }

    public void StopRecord()
    {
        // Returns at once when nothing is being recorded, so repeated calls and the call from
        // Shutdown do nothing.
        if (!Recording && _recordFile is null) return;
        Recording = false;
        // The tee is detached before the file is closed. The worker also reapplies _recordFile
        // under the lock before each encode, so the detach is repeated inside the lock: a pass
        // that reapplied the file in between never writes to it closed.
        _tee.SetFileTarget(null);
        StopWorkerIfIdle();
        using (_recordLock.EnterScope())
        {
            _tee.SetFileTarget(null);
            _recordFile?.Dispose();
            _recordFile = null;
        }
        _recordStartedAt = null;
    }

    /// <summary>
    /// Sets EncoderActive on every call, but starts a new worker only when none is running, with a
    /// reset encoder ring and a new token. A second caller reuses the running loop; one that was
    /// cancelled is let finish first, so it cannot dispose the new worker's encoder.
    /// </summary>
    private void EnsureWorker()
    {
        Mixer.EncoderActive = true;
        if (_workerTask is { IsCompleted: false } && !_workerCts!.IsCancellationRequested) return;
        _workerTask?.Wait();
        Mixer.EncoderRing.Reset();
        _workerCts = new CancellationTokenSource();
        _workerTask = Task.Run(() => WorkerLoopAsync(_workerCts.Token));
    }

    /// <summary>
    /// Cancels only when neither streaming nor recording is wanted; the loop's own while condition
    /// would also end it on its next pass.
    /// </summary>
    private void StopWorkerIfIdle()
    {
        if (_streamWanted || Recording) return;
        Mixer.EncoderActive = false;
        _workerCts?.Cancel();
    }

    /// <summary>
    /// Each pass compares the encoder ring with the delay window, updates backlog and adaptive
    /// bitrate, and rebuilds the encoder if needed. It then encodes either one frame of filler or
    /// up to four frames of delayed mix.
    /// </summary>
    private async Task WorkerLoopAsync(CancellationToken ct)
    {
        // Sized for the largest read, four encode frames of stereo: 1152 × 2 × 4 = 9216 floats,
        // and twice that count in bytes.
        var pcmFloat = new float[EncodeFrames * Channels * 4];
        var pcm16 = new byte[pcmFloat.Length * 2];
        int currentBitrate = 0;

        try
        {
            while (!ct.IsCancellationRequested && (_streamWanted || Recording))
            {
                // Example: DelaySeconds 5 holds back 220500 frames. With 330750 available, the
                // backlog is 110250 frames, which is 2500 ms.
                int delayFrames = Math.Clamp(DelaySeconds, 0, 30) * SampleRate;
                int available = Mixer.EncoderRing.AvailableFrames;
                DelayReady = available >= delayFrames;

                // Outgoing backlog (ms) = buffered beyond the configured delay window.
                double backlog = Math.Max(0, available - delayFrames) * 1000.0 / SampleRate;
                CurrentBacklogMs = backlog;
                AdjustAdaptiveBitrate(backlog);

                // Streaming uses the adaptive rate. Recording alone uses the StartRecord bitrate,
                // defaulting to 128.
                int bitrate = _streamWanted ? EffectiveBitrate()
                    : (_recordBitrate > 0 ? _recordBitrate : 128);
                EffectiveBitrateKbps = bitrate;
                // A changed bitrate rebuilds the encoder only while not recording, so adaptive
                // steps taken during a recording keep the current encoder. NeedsRecreate forces a
                // rebuild in any case.
                if (_encoder is null || _encoder.NeedsRecreate || (currentBitrate != bitrate && !Recording))
                {
                    _encoder?.Dispose();
                    _encoder = new Mp3Encoder(_tee, SampleRate, Channels, bitrate);
                    currentBitrate = bitrate;
                }

                int read;
                if (available < EncodeFrames + delayFrames)
                {
                    // Delay warm-up OR mic stalled: feed the filler ring instead of freezing
                    // the whole encoder (otherwise the broadcast/recording would just stop).
                    if (FillerRing.AvailableFrames < EncodeFrames)
                    {
                        await Task.Delay(5, ct);
                        continue;
                    }
                    read = FillerRing.Read(pcmFloat, EncodeFrames);
                }
                else
                {
                    // Backlog beyond the delay window: encode a small catch-up chunk per
                    // iteration so the stream recovers quickly after a stall.
                    int take = Math.Min(available - delayFrames, EncodeFrames * 4);
                    // Rounded down to whole frames: an excess of 3000 gives 2304, and an excess of
                    // 10000 is capped at 4608.
                    take = (take / EncodeFrames) * EncodeFrames;
                    if (take < EncodeFrames)
                    {
                        await Task.Delay(5, ct);
                        continue;
                    }
                    read = Mixer.EncoderRing.Read(pcmFloat, take);
                }
                if (read == 0) continue;

                int floatTotal = read * Channels;
                for (int i = 0; i < floatTotal; i++)
                {
                    // Uses the same float-to-16-bit little-endian conversion as
                    // EncodeHighlightFrames.
                    short s = (short)Math.Clamp(pcmFloat[i] * 32767f, -32768f, 32767f);
                    pcm16[i * 2] = (byte)(s & 0xFF);
                    pcm16[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
                }

                using (_recordLock.EnterScope())
                {
                    // Reapplied under the lock on every pass, so the tee follows StartRecord and
                    // StopRecord from the worker's side as well.
                    _tee.SetFileTarget(_recordFile);
                }

                _encoder.EncodePcm16(pcm16, floatTotal * 2);

                using (_recordLock.EnterScope())
                {
                    if (_recordFile is not null)
                    {
                        // RecordBytes is the file length after this pass's encode.
                        RecordBytes = _recordFile.Length;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Anything unexpected stops encoding cleanly instead of leaving a stale
            // stream/recording open.
            AudioError = "Encoder stopped (" + ex.Message + "). Go live again to restart.";
            // The flags are cleared directly here rather than through StopStream and StopRecord,
            // and EncoderActive is turned off. A later StartStream or StartRecord therefore starts
            // a fresh worker.
            _streamWanted = false;
            try { Stream.Stop(); } catch { }
            Recording = false;
            _tee.SetFileTarget(null);
            using (_recordLock.EnterScope())
            {
                _recordFile?.Dispose();
                _recordFile = null;
            }
            Mixer.EncoderActive = false;
        }
        finally
        {
            // Disposed on every exit path, so the next worker always builds a new encoder.
            _encoder?.Dispose();
            _encoder = null;
        }
    }

    /// <summary>
    /// Runs Shutdown first, which only stops the stream client, and then disposes the client.
    /// </summary>
    public void Dispose()
    {
        Shutdown();
        Stream.Dispose();
    }
}
