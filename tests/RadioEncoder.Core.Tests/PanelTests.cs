/*
 * The panel client (Session, PanelApi, RecordingUploader, direct stream, Google sign-in) against
 * the stand-in panel server, started once for the class as a child process on a free loopback
 * port with a copy of its data file in a temp folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Web;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Models;
using RadioEncoder.Core.Net;

namespace RadioEncoder.Core.Tests;

/// <summary>
/// The fixture finds the panel server by walking up from the test output folder until
/// stubs/PanelServer exists. It runs the most recently written PanelServer.dll found anywhere under
/// its bin folder.
/// </summary>
public sealed class PanelServerFixture : IDisposable
{
    public string Url { get; }
    private readonly Process _process;

    public PanelServerFixture()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "PanelServer"))) dir = dir.Parent!;
        var dll = new DirectoryInfo(Path.Combine(dir.FullName, "stubs", "PanelServer", "bin"))
            .GetFiles("PanelServer.dll", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).First();
        // The data file's stream server moves to a loopback port nothing listens on.
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dll.DirectoryName!, "panel-data.json")))!;
        data["stream_server"]!["port"] = TestData.FreePort();
        // The edited data goes to a copy in a new folder, so the server never changes the data
        // file that sits beside the dll.
        var dataFile = Path.Combine(TestData.NewDir(), "panel-data.json");
        File.WriteAllText(dataFile, data.ToJsonString());
        // The HTTP listener takes a second free port, different from the one written into the data
        // file.
        Url = $"http://127.0.0.1:{TestData.FreePort()}";
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll.FullName, "--urls", Url, "--data", dataFile, "--test-billing", "true" },
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Both streams are redirected, and reading them asynchronously keeps the child from
        // stalling on a full pipe.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient();
        // This polls the plans endpoint until it succeeds, sleeping 200 ms after each failed
        // connection. Once 60 seconds pass or the process exits, the exception filter no longer
        // matches and the error fails the fixture.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try { if (http.GetAsync(Url + "/api/direct-stream/plans").Result.IsSuccessStatusCode) break; }
            catch when (DateTime.UtcNow < deadline && !_process.HasExited) { Thread.Sleep(200); }
        }
    }

    /// <summary>Marks a checkout order paid, as only a test may.</summary>
    public async Task MarkPaidAsync(string reference)
    {
        // The POST throws if the server answers with anything other than success.
        using var http = new HttpClient();
        (await http.PostAsync($"{Url}/_test/orders/{reference}/paid", null)).EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // The whole process tree is killed, with up to 10 seconds to wait for it to exit.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit(10_000);
        _process.Dispose();
    }
}

/// <summary>
/// One server serves every test in the class, so accounts, revoked tokens, folders and uploads made
/// by one test stay on the server for the others.
/// </summary>
public class PanelTests(PanelServerFixture server) : IClassFixture<PanelServerFixture>
{
    private async Task<Session> SignedInAsync(string login = "dj", string password = "onair123")
    {
        var session = new Session();
        // The base URL is passed with a trailing slash, which is why the first test trims it
        // before comparing.
        await session.SignInAsync(login, password, baseUrl: server.Url + "/");
        return session;
    }

    /// <summary>The current RFC 6238 code of a base32 secret.</summary>
    private static string TotpNow(string secret)
    {
        // Each base32 character becomes its 5-bit index. For example, 16 characters give 80 bits,
        // and the next line packs them into 10 bytes, dropping any leftover bits.
        var bits = string.Concat(secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The 30-second step counter is an 8-byte integer. Reversing it gives the big-endian order
        // the HMAC input needs on a little-endian machine.
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(counter);
        var h = HMACSHA1.HashData(key, counter);
        // The low 4 bits of the last byte pick an offset from 0 to 15, so h[o + 3] stays inside
        // the 20-byte SHA-1 hash.
        var o = h[^1] & 0x0f;
        // Masking the top bit leaves a 31-bit non-negative number, which is reduced mod 1,000,000
        // and zero-padded to six digits.
        return ((((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task SignIn_with_password_and_with_second_factor()
    {
        var session = await SignedInAsync();
        Assert.True(session.SignedIn);
        Assert.Equal(server.Url, session.BaseUrl.TrimEnd('/'));
        Assert.Equal("dj@example.test", session.User!.Email);
        // Stations 1 and 2 come back in that order, and the first is the one selected after
        // sign-in.
        Assert.Equal([1, 2], session.Stations.Select(s => s.Id));
        var harbour = session.Selected!;
        Assert.Equal(("Harbour FM", "harbour-fm", "Owner", true), (harbour.Name, harbour.Slug, harbour.RoleLabel, harbour.CanUploadRecordings));
        Assert.True(harbour.Connection.IsComplete);
        Assert.Equal(("/harbour", "hb-source", ServerType.Icecast), (harbour.Connection.Mount, harbour.Connection.Password, harbour.Connection.ServerType));
        var owls = session.Stations[1];
        Assert.Equal(("suspended", "schedule", false), (owls.Status, owls.Connection.DjMode, owls.CanUploadRecordings));
        Assert.Single(owls.Shows);

        var wrong = await Assert.ThrowsAsync<ApiException>(() => new Session().SignInAsync("dj", "nope", baseUrl: server.Url));
        Assert.Equal((422, false, "These credentials do not match our records."), (wrong.Status, wrong.TwoFactorRequired, wrong.Message));

        var secure = new Session();
        // For an account with a second factor, leaving out the code and giving a wrong code both
        // throw with TwoFactorRequired and leave the session signed out. The current TOTP code
        // then succeeds.
        var ask = await Assert.ThrowsAsync<ApiException>(() => secure.SignInAsync("secure", "locked456", baseUrl: server.Url));
        Assert.True(ask.TwoFactorRequired);
        var bad = await Assert.ThrowsAsync<ApiException>(() => secure.SignInAsync("secure", "locked456", "000000", server.Url));
        Assert.True(bad.TwoFactorRequired);
        Assert.False(secure.SignedIn);
        await secure.SignInAsync("secure", "locked456", TotpNow("JBSWY3DPEHPK3PXP"), server.Url);
        Assert.Equal("secure@example.test", secure.User!.Email);
    }

    [Fact]
    public async Task Revoked_token_clears_the_account_on_refresh_and_sign_out_revokes_it()
    {
        var session = await SignedInAsync();
        Assert.True(await session.RefreshAsync());
        // A second client logs out with the same token. The session's next refresh then returns
        // false, clears the stations and sets the expiry message.
        await new PanelApi(server.Url, session.Token).LogoutAsync();   // revoked elsewhere
        Assert.False(await session.RefreshAsync());
        Assert.False(session.SignedIn);
        Assert.Empty(session.Stations);
        Assert.Equal("Your session has expired. Please sign in again.", session.LastError);

        session = await SignedInAsync();
        var token = session.Token;
        // SignOutAsync must revoke the token on the server, since the old token then gets 401 from
        // MeAsync.
        await session.SignOutAsync();
        Assert.Null(session.User);
        Assert.False(session.IsOnboarded);
        var e = await Assert.ThrowsAsync<ApiException>(() => new PanelApi(server.Url, token).MeAsync());
        Assert.Equal(401, e.Status);
    }

    [Fact]
    public async Task Manual_station_is_saved_selected_and_restored()
    {
        var session = await SignedInAsync();
        // With an empty name, the manual station takes its host as its name. SaveManual appends it
        // to AllStations and selects it.
        var manual = Station.CreateManual("", new StreamConnection { Host = "127.0.0.1", Port = 8010, Mount = "/mine", Password = "pw" });
        session.SaveManual(manual);
        Assert.Same(manual, session.Selected);
        Assert.Same(manual, session.AllStations[^1]);
        Assert.Equal("127.0.0.1", manual.Name);

        // A fresh session reads everything back from the store, the manual stream included.
        var restored = new Session();
        // Load on a new Session reads back what the first session stored: the manual station with
        // id -1 as the selection, and the panel stations with their passwords.
        restored.Load();
        Assert.True(restored.SignedIn);
        Assert.Equal(-1, restored.Selected!.Id);
        Assert.True(restored.Selected.Manual);
        Assert.Equal(("/mine", "pw", true), (restored.Selected.Connection.Mount, restored.Selected.Connection.Password, restored.Selected.Connection.IsComplete));
        Assert.Equal("hb-source", restored.Stations[0].Connection.Password);

        // Removing the manual station returns the selection to station 1.
        restored.RemoveManual();
        Assert.Equal(1, restored.Selected!.Id);
        await session.SignOutAsync();
    }

    [Fact]
    public async Task Recording_uploads_with_progress_into_folders()
    {
        var session = await SignedInAsync();
        var api = session.Api;
        var folders = await api.FoldersAsync(1);
        Assert.True(folders.CanCreate);
        Assert.Equal("Recordings", folders.DefaultFolder.Name);
        // The folder name is trimmed before it is created.
        var interviews = await api.CreateFolderAsync(1, "  Interviews ");
        Assert.Equal("Interviews", interviews.Name);

        var file = Path.Combine(TestData.NewDir(), "aircheck.mp3");
        File.WriteAllBytes(file, new byte[200_000]);
        var uploader = new RecordingUploader(TestData.NewDir());
        var harbour = session.Stations[0];
        // The error is read from the active row after the upload ends. Sent and Total both equal
        // the 200,000-byte file size.
        await uploader.UploadAsync(session, harbour, file, interviews);
        var row = uploader.ActiveFor(file)!;
        Assert.Null(row.Error);
        Assert.True(row.Done);
        Assert.Equal((200_000L, 200_000L), (row.Sent, row.Total));
        var done = uploader.UploadedFor(file)!;
        // The destination label joins the station name and the folder name with a middle dot.
        Assert.Equal("Harbour FM · Interviews", done.Destination);
        Assert.True(done.AssetId > 0);
        Assert.Equal(1, (await api.FoldersAsync(1)).Folders.Single(f => f.Id == interviews.Id).Count);
        // The uploader remembers the last folder used for each station.
        Assert.Equal(interviews.Id, uploader.LastFolderFor(harbour)!.Id);
        // Through the shared client, an upload may run past the 20 seconds a plain request gets.
        bool slept = false;
        var slow = await api.UploadRecordingAsync(1, file, onProgress: (sent, total) =>
        {
            // The callback sleeps 21 seconds once, after every byte is reported sent. The upload
            // must still return an id.
            if (sent == total && !slept) { slept = true; Thread.Sleep(21_000); }
        });
        Assert.True(slept && slow["id"] is not null);

        // No folder: the panel files it in its default folder. A station without upload rights refuses.
        await uploader.UploadAsync(session, harbour, file);
        Assert.Equal("Recordings", uploader.UploadedFor(file)!.FolderName);
        // A station without upload rights does not make the await throw. The refusal shows up as
        // the Error of the file's active row.
        await uploader.UploadAsync(session, session.Stations[1], file);
        Assert.Equal("You cannot upload recordings to this station.", uploader.ActiveFor(file)!.Error);
        await session.SignOutAsync();
    }

    [Fact]
    public async Task Direct_stream_login_plans_checkout_and_status()
    {
        var api = new PanelApi(server.Url);
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.DirectStreamLoginAsync("caster@example.test", "nope"));
        Assert.Equal(422, wrong.Status);
        // The email's surrounding spaces are trimmed, and the returned account holds everything
        // CreateDirectStream needs for a complete connection.
        var account = await api.DirectStreamLoginAsync(" caster@example.test ", "stream789");
        var station = Station.CreateDirectStream(account.Email, account.Plan, account.ListenUrl, account.LogoUrl,
            account.ApiToken, account.Connection, account.ShowListeners);
        Assert.True(station.IsDirectStream && !station.Manual && station.Connection.IsComplete);
        Assert.Equal(account.ApiToken, station.DirectStreamToken);
        Assert.EndsWith("/caster", station.ListenUrl);
        var status = await api.DirectStreamStatusAsync(account.ApiToken);
        Assert.Equal((true, 0), (status.Ok, status.Listeners));
        Assert.False(await api.DirectStreamUpdateSettingsAsync(account.ApiToken, false));
        // An unknown token gets 401 instead of a status with Ok false.
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.DirectStreamStatusAsync("bogus"))).Status);

        var plans = await api.DirectStreamPlansAsync();
        Assert.Equal(("USD", 2), (plans.Currency, plans.Gateways.Count));
        // AmountMinor is in the currency's minor units, so 900 means 9.00 USD.
        Assert.Equal((50, 128, 900), (plans.Plans[0].Listeners, plans.Plans[0].BitrateKbps, plans.Plans[0].AmountMinor));
        var checkout = await api.DirectStreamCheckoutAsync("new@example.test", "pro", "card");
        Assert.StartsWith(server.Url, checkout.CheckoutUrl);
        // The order stays pending across repeated polls. An unknown reference reports "unknown"
        // instead of throwing.
        Assert.Equal("pending", (await api.DirectStreamOrderStatusAsync(checkout.Reference)).Status);
        Assert.Equal("pending", (await api.DirectStreamOrderStatusAsync(checkout.Reference)).Status);
        Assert.Equal("unknown", (await api.DirectStreamOrderStatusAsync("no such order")).Status);
        // Once the order is marked paid, polling returns the new account, and that account's token
        // passes the status check.
        await server.MarkPaidAsync(checkout.Reference);
        var paid = await api.DirectStreamOrderStatusAsync(checkout.Reference);
        Assert.Equal(("paid", "new@example.test", "pro"), (paid.Status, paid.Account!.Email, paid.Account.Plan));
        Assert.True((await api.DirectStreamStatusAsync(paid.Account.ApiToken)).Ok);
    }

    [Fact]
    public async Task Google_sign_in_with_the_test_as_browser()
    {
        var api = new PanelApi(server.Url);
        Environment.SetEnvironmentVariable("RADIOENCODER_GOOGLE_CLIENT_ID", null);
        // With no client id set, sign-in fails at once with an error that is not a user cancel.
        var unset = await Assert.ThrowsAsync<GoogleSignInException>(() => DirectStreamGoogleSignIn.SignInAsync(api));
        Assert.False(unset.UserCancelled);
        Assert.Contains("not set up", unset.Message);

        Environment.SetEnvironmentVariable("RADIOENCODER_GOOGLE_CLIENT_ID", "test-client");
        Environment.SetEnvironmentVariable("RADIOENCODER_GOOGLE_AUTH_URL", server.Url + "/oauth/authorize");
        using var browser = new HttpClient();
        try
        {
            // The browser follows the authorization page's redirect back to the loopback listener.
            DirectStreamGoogleSignIn.OpenBrowser = url => _ = browser.GetAsync(url);
            // SignInAsync completes only after the redirect reaches its loopback listener, and
            // returns the account the server links to that sign-in.
            var account = await DirectStreamGoogleSignIn.SignInAsync(api);
            Assert.Equal("caster@example.test", account.Email);
            Assert.True((await api.DirectStreamStatusAsync(account.ApiToken)).Ok);

            // The user denies access at the authorization page.
            DirectStreamGoogleSignIn.OpenBrowser = url =>
            {
                // The auth URL's redirect_uri and state are sent back with error=access_denied,
                // keeping the same state, and the sign-in reports UserCancelled.
                var q = HttpUtility.ParseQueryString(new Uri(url).Query);
                _ = browser.GetAsync($"{q["redirect_uri"]}?error=access_denied&state={q["state"]}");
            };
            var denied = await Assert.ThrowsAsync<GoogleSignInException>(() => DirectStreamGoogleSignIn.SignInAsync(api));
            Assert.True(denied.UserCancelled);
        }
        finally
        {
            // Environment variables are shared by the whole test process, so they are cleared even
            // when an assert fails.
            Environment.SetEnvironmentVariable("RADIOENCODER_GOOGLE_CLIENT_ID", null);
            Environment.SetEnvironmentVariable("RADIOENCODER_GOOGLE_AUTH_URL", null);
        }
    }
}
