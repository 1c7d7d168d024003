/*
 * Stand-in for NAudio.Wasapi's WasapiOut (NAudio.Wave), compiled into the Core only on non-Windows
 * builds. Like a sound card it pulls its sample provider from a background thread, one block per
 * latency period at real-time pace, but it drops the samples instead of playing them.
 * PlaybackStopped is raised when playback stops, carrying the exception if the provider threw.
 * Only the members the Core calls are here.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

/// <summary>Plays to the stand-in output endpoint.</summary>
internal sealed class WasapiOut : IDisposable
{
    private readonly int _latencyMs;
    private ISampleProvider? _source;
    private Thread? _thread;
    private volatile bool _stop;

    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        => _latencyMs = Math.Max(latency, 1);

    public WasapiOut(AudioClientShareMode shareMode, int latency)
        : this(MMDevice.StubRender, shareMode, true, latency) { }

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(ISampleProvider source) => _source = source;

    public void Play()
    {
        if (_source is null) throw new InvalidOperationException("Must call Init first");
        if (_thread is not null) return;
        _stop = false;
        _thread = new Thread(RenderLoop) { IsBackground = true, Name = "Stand-in output" };
        _thread.Start();
    }

    /// <summary>Stops pulling; waits for the thread, which raises PlaybackStopped.</summary>
    public void Stop()
    {
        _stop = true;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join(1000);
        _thread = null;
    }

    private void RenderLoop()
    {
        var source = _source!;
        int rate = source.WaveFormat.SampleRate;
        int blockFrames = Math.Max(1, rate * _latencyMs / 1000);
        var buffer = new float[blockFrames * source.WaveFormat.Channels];
        Exception? error = null;
        try
        {
            var clock = Stopwatch.StartNew();
            long playedFrames = 0;
            while (!_stop)
            {
                // One block per latency period, kept to the clock rather than to the sleeps.
                long dueFrames = clock.ElapsedTicks * rate / Stopwatch.Frequency + blockFrames;
                if (dueFrames - playedFrames < blockFrames)
                {
                    Thread.Sleep(Math.Max(1, _latencyMs / 4));
                    continue;
                }
                source.Read(buffer);
                playedFrames += blockFrames;
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose() => Stop();
}
