/*
 * Stand-in for NAudio.Wasapi's WasapiCapture (NAudio.CoreAudioApi) and WasapiLoopbackCapture
 * (NAudio.Wave), compiled into the Core only on non-Windows builds. A background thread raises
 * DataAvailable at real-time pace, 20 ms per block, with PCM read from a WAV file and looped:
 * the file named by RADIOENCODER_MIC_WAV for the microphone, by RADIOENCODER_SYSTEM_WAV for system
 * audio (loopback). With the variable unset or empty, the blocks are silence in 48 kHz stereo
 * float, the usual mix format of a Windows device. RecordingStopped is raised once the thread has
 * stopped. Only the members the Core calls are here.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

/// <summary>Captures the stand-in microphone.</summary>
internal class WasapiCapture : IDisposable
{
    /// <summary>Environment variable naming the WAV file the stand-in microphone plays.</summary>
    public const string MicWavVariable = "RADIOENCODER_MIC_WAV";
    private const int BlockMs = 20;

    private readonly WaveFileReader? _reader;
    private Thread? _thread;
    private volatile bool _stop;

    public WasapiCapture() : this(MMDevice.StubCapture) { }

    public WasapiCapture(MMDevice device) : this(MicWavVariable) { }

    /// <summary>Opens the WAV named by the variable now, so WaveFormat is known before recording.</summary>
    protected WasapiCapture(string wavVariable)
    {
        var path = Environment.GetEnvironmentVariable(wavVariable);
        if (!string.IsNullOrEmpty(path))
        {
            _reader = new WaveFileReader(path);
            WaveFormat = _reader.WaveFormat;
        }
        else
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        }
    }

    public WaveFormat WaveFormat { get; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_thread is not null) return;
        _stop = false;
        _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "Stand-in capture" };
        _thread.Start();
    }

    /// <summary>Asks the thread to stop; it raises RecordingStopped when it has.</summary>
    public void StopRecording() => _stop = true;

    private void CaptureLoop()
    {
        Exception? error = null;
        try
        {
            int blockAlign = WaveFormat.BlockAlign;
            int blockFrames = WaveFormat.SampleRate * BlockMs / 1000;
            var buffer = new byte[blockFrames * blockAlign];
            var clock = Stopwatch.StartNew();
            long sentFrames = 0;
            while (!_stop)
            {
                // Blocks go out as the clock allows, so the pace stays real time whatever the
                // sleeps do.
                long dueFrames = clock.ElapsedTicks * WaveFormat.SampleRate / Stopwatch.Frequency;
                if (dueFrames - sentFrames < blockFrames)
                {
                    Thread.Sleep(5);
                    continue;
                }
                int bytes = Fill(buffer);
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));
                sentFrames += blockFrames;
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    /// <summary>One block from the WAV, starting over at its end, or silence without one.</summary>
    private int Fill(byte[] buffer)
    {
        if (_reader is null)
        {
            Array.Clear(buffer);
            return buffer.Length;
        }
        int filled = 0;
        while (filled < buffer.Length)
        {
            int n = _reader.Read(buffer, filled, buffer.Length - filled);
            if (n > 0) { filled += n; continue; }
            // An empty file gives silence rather than a busy loop.
            if (_reader.Position == 0) { Array.Clear(buffer, filled, buffer.Length - filled); break; }
            _reader.Position = 0;
        }
        return buffer.Length;
    }

    public void Dispose()
    {
        _stop = true;
        _thread?.Join(1000);
        _thread = null;
        _reader?.Dispose();
    }
}
