/*
 * Stand-in for NAudio.Wasapi's device enumeration (NAudio.CoreAudioApi: MMDeviceEnumerator,
 * MMDevice, MMDeviceCollection, DataFlow, DeviceState, Role, AudioClientShareMode), compiled into
 * the Core only on non-Windows builds, where Windows sound devices do not exist. It offers one
 * capture and one render endpoint whose names say they are stand-ins; WasapiCapture,
 * WasapiLoopbackCapture and WasapiOut (beside this file) do the capturing and playing. Only the
 * members the Core calls are here.
 */
using System.Collections;

namespace NAudio.CoreAudioApi;

/// <summary>Direction of an endpoint.</summary>
internal enum DataFlow
{
    Render,
    Capture,
    All,
}

/// <summary>Endpoint states, as a mask; the stand-in endpoints are always Active.</summary>
[Flags]
internal enum DeviceState
{
    Active = 0x1,
    Disabled = 0x2,
    NotPresent = 0x4,
    Unplugged = 0x8,
    All = 0xF,
}

/// <summary>Role of a default endpoint; both stand-in endpoints are the default in every role.</summary>
internal enum Role
{
    Console,
    Multimedia,
    Communications,
}

/// <summary>Share mode of an audio client; the stand-in plays the same in either.</summary>
internal enum AudioClientShareMode
{
    Shared,
    Exclusive,
}

/// <summary>One stand-in endpoint.</summary>
internal sealed class MMDevice
{
    internal MMDevice(string id, string friendlyName, DataFlow flow)
    {
        ID = id;
        FriendlyName = friendlyName;
        DataFlow = flow;
    }

    public string ID { get; }
    public string FriendlyName { get; }
    public DataFlow DataFlow { get; }

    /// <summary>The stand-in microphone: PCM from the file in RADIOENCODER_MIC_WAV, or silence.</summary>
    internal static readonly MMDevice StubCapture =
        new("stub-capture-0", "Stand-in microphone (no hardware)", DataFlow.Capture);

    /// <summary>The stand-in output: plays at real-time pace and discards the samples.</summary>
    internal static readonly MMDevice StubRender =
        new("stub-render-0", "Stand-in output (no hardware)", DataFlow.Render);
}

/// <summary>A list of endpoints returned by MMDeviceEnumerator.EnumerateAudioEndPoints.</summary>
internal sealed class MMDeviceCollection : IEnumerable<MMDevice>, IDisposable
{
    private readonly List<MMDevice> _devices;

    internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;

    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

/// <summary>Lists the stand-in endpoints and names the defaults.</summary>
internal sealed class MMDeviceEnumerator : IDisposable
{
    /// <summary>The endpoints of the given direction whose state is in the mask.</summary>
    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
    {
        var list = new List<MMDevice>();
        if ((stateMask & DeviceState.Active) != 0)
        {
            if (dataFlow is DataFlow.Capture or DataFlow.All) list.Add(MMDevice.StubCapture);
            if (dataFlow is DataFlow.Render or DataFlow.All) list.Add(MMDevice.StubRender);
        }
        return new MMDeviceCollection(list);
    }

    /// <summary>The default endpoint of a direction; like Windows, there is none for All.</summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => dataFlow switch
    {
        DataFlow.Capture => MMDevice.StubCapture,
        DataFlow.Render => MMDevice.StubRender,
        _ => throw new ArgumentException("No default endpoint for " + dataFlow, nameof(dataFlow)),
    };

    public void Dispose() { }
}
