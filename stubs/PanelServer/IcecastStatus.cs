/*
 * Stand-in for the panel's view of its stream server: reads the Icecast status page
 * (status-json.xsl) of the configured server and gives the listeners of each mount that has a
 * source connected. Anything unreadable gives no mounts, so counts read as 0.
 */
using System.Text.Json.Nodes;

namespace PanelServer;

static class IcecastStatus
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>Mount → listeners, for every mount with a live source.</summary>
    public static async Task<Dictionary<string, int>> MountsAsync(StreamServer server)
    {
        var mounts = new Dictionary<string, int>();
        try
        {
            var root = JsonNode.Parse(await Http.GetStringAsync($"http://{server.Host}:{server.Port}/status-json.xsl"));
            // One source is an object, several an array.
            var source = root?["icestats"]?["source"];
            var sources = source is JsonArray a ? a.ToList() : [source];
            foreach (var s in sources)
            {
                if (s?["listenurl"]?.GetValue<string>() is not { } url) continue;
                mounts[new Uri(url).AbsolutePath] = s["listeners"]?.GetValue<int>() ?? 0;
            }
        }
        catch { }
        return mounts;
    }
}
