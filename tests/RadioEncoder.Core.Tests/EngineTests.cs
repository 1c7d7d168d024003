/*
 * Engine as the program builds and polls it: going live and ending, the pre-flight checklist, the
 * music, cue and jingle decks, sweepers, the dead-air guardian and the safety delay.
 */
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core.Tests;

[Collection("Engine")]
public class EngineTests
{
    [Fact]
    public void GoLive_goes_live_after_the_handshake_and_EndBroadcast_closes_the_history_entry()
    {
        using var server = new FakeIcecast();
        using var h = new EngineHarness(s => s.BitrateKbps = 96);
        var e = h.Engine;

        Assert.Null(e.GoLive(EngineHarness.StationFor(server)));
        Assert.True(e.IsConnecting);
        h.PollUntil(() => e.IsLive, "live");
        h.PollUntil(() => server.AudioBytes > 4000 && e.StreamBytes > 4000, "audio at the server");
        Assert.Contains("ice-audio-info: ice-bitrate=96;", Assert.Single(server.SourceRequests));

        e.EndBroadcast();
        Assert.Equal(StreamState.Idle, e.StreamState);
        var entry = Assert.Single(h.History.Entries);
        Assert.Equal(("Night Shift", 96, (int?)null, "Ended by presenter"), (entry.Station, entry.Bitrate, entry.StationId, entry.EndReason));
        Assert.NotNull(entry.EndedAt);
        Assert.True(entry.Bytes > 4000);
        h.PollFor(0.5);
        Assert.Single(h.History.Entries);
    }
}
