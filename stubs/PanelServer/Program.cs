/*
 * Stand-in for the station panel's web service, serving every endpoint PanelApi calls:
 *   api/app: login (password, then a TOTP code for two-factor accounts), me, stations/{id}, logout,
 *            stations/{id}/folders (list, create), stations/{id}/recordings (upload);
 *   api/np/{slug}: listeners of the station's mount on the stream server's status page;
 *   api/direct-stream: plans, checkout, order-status, login, login/google, settings, now-playing,
 *            logo, status;
 * plus the pages a browser opens: oauth/authorize (stands in for Google's authorization page:
 * redirects straight back with a code bound to the PKCE challenge), pay/{ref} (takes no payment)
 * and logos/{file}. Billing answers unpaid: an order stays pending until a test's own call to
 * POST _test/orders/{ref}/paid, which exists only under --test-billing true. Errors use the panel's envelope { message, errors?, two_factor_required? }.
 * Start: dotnet run --project stubs/PanelServer -- --urls http://127.0.0.1:5080 [--data path/panel-data.json]
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using PanelServer;

// Builds one minimal-API host over a single PanelStore loaded from the "data" setting, whose Data
// every handler reads and whose Gate lock is taken for each change to that data and to the token
// and Google-code maps. Sign-in handlers mint a bearer token into AppTokens or DirectTokens, and
// AppAccount or DirectAccountOf later map a request's Bearer header back to the account by email.
// Listener and live state come from the stream server's status page, fetched anew on each request
// that shows them. A direct-stream order goes through checkout (pending), then the test-only paid
// call, which opens the account, then order-status, which from then on mints a sign-in token on
// each call. A Google code made by oauth/authorize is removed on its first use by login/google.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = long.MaxValue);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var store = new PanelStore(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "panel-data.json"));
var data = store.Data;

// -- Helpers

static IResult Error(int status, string message, string? field = null, bool twoFactor = false)
{
    var body = new JsonObject { ["message"] = message };
    if (field is not null) body["errors"] = new JsonObject { [field] = new JsonArray(message) };
    if (twoFactor) body["two_factor_required"] = true;
    return Results.Json(body, statusCode: status);
}

static string? Bearer(HttpContext ctx) =>
    ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;

string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

Account? AppAccount(HttpContext ctx)
{
    lock (store.Gate)
        return Bearer(ctx) is { } t && store.AppTokens.TryGetValue(t, out var email)
            ? data.Accounts.FirstOrDefault(a => a.Email == email) : null;
}

DirectAccount? DirectAccountOf(HttpContext ctx)
{
    lock (store.Gate)
        return Bearer(ctx) is { } t && store.DirectTokens.TryGetValue(t, out var email)
            ? data.DirectStream.Accounts.FirstOrDefault(a => a.Email == email) : null;
}

IResult Unauthenticated() => Error(401, "Unauthenticated.");

object Connection(string mount, string password, string? djMode) => new
{
    Host = data.StreamServer.Host, Port = data.StreamServer.Port, Mount = mount,
    Username = "source", Password = password, ServerType = "icecast", DjMode = djMode,
};

object StationJson(StationRecord s, Membership m, Dictionary<string, int> live) => new
{
    s.Id, s.Name, s.Slug, s.Status, m.RoleLabel, m.CanGoLive, m.CanUploadRecordings,
    LiveNow = live.ContainsKey(s.Mount), s.OnAir, s.ListenUrl, s.LogoUrl,
    Shows = s.Shows.Select(sh => new { sh.Name, sh.Start, sh.End, WindowOpenNow = sh.OpenAt(DateTime.UtcNow) }),
    Connection = Connection(s.Mount, s.SourcePassword, s.DjMode),
};

async Task<(object User, List<object> Stations)> AccountJsonAsync(Account a)
{
    var live = await IcecastStatus.MountsAsync(data.StreamServer);
    var stations = a.Stations.Select(m => (m, s: data.Stations.FirstOrDefault(s => s.Id == m.Id)))
        .Where(x => x.s is not null).Select(x => StationJson(x.s!, x.m, live)).ToList();
    return (new { a.Email, a.Name }, stations);
}

object DirectJson(DirectAccount a, string token) => new
{
    a.Email, a.Plan, ListenUrl = $"http://{data.StreamServer.Host}:{data.StreamServer.Port}{a.Mount}",
    a.LogoUrl, ApiToken = token, Connection = Connection(a.Mount, a.SourcePassword, null), a.ShowListeners,
};

string SignInDirect(DirectAccount a)
{
    var token = PanelStore.NewToken();
    lock (store.Gate) store.DirectTokens[token] = a.Email;
    return token;
}

// -- api/app

var api = app.MapGroup("/api/app");

api.MapPost("/login", async (LoginBody b) =>
{
    var a = data.Accounts.FirstOrDefault(a => string.Equals(a.Email, b.Login?.Trim(), StringComparison.OrdinalIgnoreCase)
        || string.Equals(a.Username, b.Login?.Trim(), StringComparison.OrdinalIgnoreCase));
    if (a is null || a.Password != b.Password)
        return Error(422, "These credentials do not match our records.", "login");
    if (a.TwoFactorSecret is { } secret)
    {
        if (string.IsNullOrEmpty(b.Code))
            return Error(422, "Enter the code from your authenticator app.", twoFactor: true);
        if (!Totp.Verify(secret, b.Code))
            return Error(422, "That two-factor code is not valid.", "code", twoFactor: true);
    }
    var token = PanelStore.NewToken();
    lock (store.Gate) store.AppTokens[token] = a.Email;
    var (user, stations) = await AccountJsonAsync(a);
    return Results.Json(new { Token = token, User = user, Stations = stations });
});

api.MapGet("/me", async (HttpContext ctx) =>
{
    if (AppAccount(ctx) is not { } a) return Unauthenticated();
    var (user, stations) = await AccountJsonAsync(a);
    return Results.Json(new { User = user, Stations = stations });
});

api.MapGet("/stations/{id:int}", async (int id, HttpContext ctx) =>
{
    if (AppAccount(ctx) is not { } a) return Unauthenticated();
    var m = a.Stations.FirstOrDefault(m => m.Id == id);
    var s = data.Stations.FirstOrDefault(s => s.Id == id);
    if (m is null || s is null) return Error(404, "Station not found.");
    return Results.Json(new { Station = StationJson(s, m, await IcecastStatus.MountsAsync(data.StreamServer)) });
});

api.MapPost("/logout", (HttpContext ctx) =>
{
    if (AppAccount(ctx) is null) return Unauthenticated();
    lock (store.Gate) store.AppTokens.Remove(Bearer(ctx)!);
    return Results.Json(new { Message = "Signed out." });
});

// The member's own station, or the error to answer with.
(Membership? m, IResult? error) Member(HttpContext ctx, int id) =>
    AppAccount(ctx) is not { } a ? (null, Unauthenticated())
    : a.Stations.FirstOrDefault(m => m.Id == id) is { } m ? (m, null) : (null, Error(404, "Station not found."));

object FoldersJson(int stationId, Membership m)
{
    var folders = store.Folders(stationId);
    return new
    {
        Folders = folders.Select(f => new { f.Id, f.Name, f.IsHome, Count = store.FileCount(stationId, f.Id) }),
        DefaultFolderId = (folders.FirstOrDefault(f => f.Name == "Recordings") ?? folders[0]).Id,
        CanCreate = m.CanCreateFolders,
    };
}

api.MapGet("/stations/{id:int}/folders", (int id, HttpContext ctx) =>
{
    var (m, error) = Member(ctx, id);
    if (error is not null) return error;
    lock (store.Gate) return Results.Json(FoldersJson(id, m!));
});

api.MapPost("/stations/{id:int}/folders", (int id, NameBody b, HttpContext ctx) =>
{
    var (m, error) = Member(ctx, id);
    if (error is not null) return error;
    if (!m!.CanCreateFolders) return Error(403, "You cannot create folders on this station.");
    var name = b.Name?.Trim() ?? "";
    if (name.Length is 0 or > 100) return Error(422, "Give the folder a name of up to 100 characters.", "name");
    lock (store.Gate)
    {
        var folders = store.Folders(id);
        if (folders.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
            return Error(422, "A folder with that name already exists.", "name");
        var folder = new PanelStore.Folder(folders.Max(f => f.Id) + 1, name, false);
        store.SaveFolders(id, [.. folders, folder]);
        return Results.Json(new { Folder = new { folder.Id, folder.Name, folder.IsHome, Count = 0 } }, statusCode: 201);
    }
});

api.MapPost("/stations/{id:int}/recordings", async (int id, HttpContext ctx) =>
{
    var (m, error) = Member(ctx, id);
    if (error is not null) return error;
    if (!m!.CanUploadRecordings) return Error(403, "You cannot upload recordings to this station.");
    var form = await ctx.Request.ReadFormAsync();
    if (form.Files["file"] is not { Length: > 0 } file) return Error(422, "Choose a file to upload.", "file");
    PanelStore.Folder? folder;
    int assetId;
    string path;
    lock (store.Gate)
    {
        var folders = store.Folders(id);
        folder = form["folder_id"].ToString() is { Length: > 0 } fid
            ? folders.FirstOrDefault(f => f.Id.ToString() == fid)
            : folders.FirstOrDefault(f => f.Name == "Recordings") ?? folders[0];
        if (folder is null) return Error(422, "That folder does not exist.", "folder_id");
        assetId = store.NextAssetId();
        Directory.CreateDirectory(store.FolderDir(id, folder.Id));
        path = Path.Combine(store.FolderDir(id, folder.Id), $"{assetId}-{Path.GetFileName(file.FileName)}");
        File.Create(path).Dispose();   // claims the id before the copy
    }
    await using (var output = File.Create(path)) await file.CopyToAsync(output);
    var title = form["title"].ToString() is { Length: > 0 } t ? t : Path.GetFileNameWithoutExtension(file.FileName);
    return Results.Json(new { Asset = new { Id = assetId, Title = title, Folder = folder.Name, FolderId = folder.Id, Size = file.Length,
        RecordedAt = form["recorded_at"].ToString() } }, statusCode: 201);
});

// -- api/np

app.MapGet("/api/np/{slug}", async (string slug) =>
    data.Stations.FirstOrDefault(s => s.Slug == slug) is { } s
        ? Results.Json(new { Listeners = (await IcecastStatus.MountsAsync(data.StreamServer)).GetValueOrDefault(s.Mount) })
        : Error(404, "Station not found."));

// -- api/direct-stream

var ds = app.MapGroup("/api/direct-stream");

ds.MapGet("/plans", () => Results.Json(new { data.DirectStream.Currency, data.DirectStream.Gateways, data.DirectStream.Plans }));

ds.MapPost("/checkout", (CheckoutBody b, HttpContext ctx) =>
{
    var email = b.Email?.Trim() ?? "";
    if (!email.Contains('@')) return Error(422, "Enter a valid email address.", "email");
    if (!data.DirectStream.Plans.Any(p => p.Plan == b.Plan)) return Error(422, "Choose one of the plans on offer.", "plan");
    if (b.Gateway is not null && !data.DirectStream.Gateways.Contains(b.Gateway)) return Error(422, "That payment method is not offered.", "gateway");
    var order = new Order { Reference = "ord_" + PanelStore.NewToken(9), Email = email, Plan = b.Plan!, Gateway = b.Gateway };
    lock (store.Gate) { data.DirectStream.Orders.Add(order); store.Save(); }
    return Results.Json(new { CheckoutUrl = $"{BaseUrl(ctx)}/pay/{order.Reference}", order.Reference });
});

ds.MapGet("/order-status", (string? @ref) =>
{
    Order? order;
    DirectAccount? account;
    lock (store.Gate)
    {
        order = data.DirectStream.Orders.FirstOrDefault(o => o.Reference == @ref);
        account = order is { Status: "paid" } ? data.DirectStream.Accounts.FirstOrDefault(a => a.Email == order.Email) : null;
    }
    if (order is null) return Error(404, "Unknown order.");
    if (account is null) return Results.Json(new { order.Status });
    var json = JsonSerializer.SerializeToNode(DirectJson(account, SignInDirect(account)), PanelStore.Json)!.AsObject();
    json["status"] = order.Status;
    return Results.Json(json);
});

ds.MapPost("/login", (DirectLoginBody b) =>
{
    var a = data.DirectStream.Accounts.FirstOrDefault(a => string.Equals(a.Email, b.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
    if (a is null || a.Password is null || a.Password != b.Password)
        return Error(422, "These credentials do not match our records.", "email");
    return Results.Json(DirectJson(a, SignInDirect(a)));
});

ds.MapPost("/login/google", (GoogleBody b) =>
{
    GoogleCode? grant;
    lock (store.Gate)
        if (store.GoogleCodes.Remove(b.Code ?? "", out grant) && grant.Expires < DateTimeOffset.UtcNow) grant = null;
    if (grant is null) return Error(422, "The Google sign-in code is invalid or has expired.", "code");
    if (grant.RedirectUri != b.RedirectUri) return Error(422, "The redirect URI does not match the one the code was issued for.", "redirect_uri");
    var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(b.CodeVerifier ?? "")))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    if (challenge != grant.Challenge) return Error(422, "The code verifier does not match the code challenge.", "code_verifier");
    var a = data.DirectStream.Accounts.FirstOrDefault(a => string.Equals(a.Email, grant.Email, StringComparison.OrdinalIgnoreCase));
    return a is null ? Error(404, "No direct-stream account uses this Google address.") : Results.Json(DirectJson(a, SignInDirect(a)));
});

ds.MapPost("/settings", (SettingsBody b, HttpContext ctx) =>
{
    if (DirectAccountOf(ctx) is not { } a) return Unauthenticated();
    lock (store.Gate) { a.ShowListeners = b.ShowListeners ?? a.ShowListeners; store.Save(); }
    return Results.Json(new { a.ShowListeners });
});

ds.MapPost("/now-playing", (TitleBody b, HttpContext ctx) =>
{
    if (DirectAccountOf(ctx) is not { } a) return Unauthenticated();
    lock (store.Gate) { a.NowPlaying = b.Title; store.Save(); }
    return Results.Json(new { Ok = true });
});

ds.MapPost("/logo", async (HttpContext ctx) =>
{
    if (DirectAccountOf(ctx) is not { } a) return Unauthenticated();
    var form = await ctx.Request.ReadFormAsync();
    if (form.Files["logo"] is not { Length: > 0 } logo) return Error(422, "Choose an image.", "logo");
    var ext = logo.ContentType == "image/png" ? ".png" : ".jpg";
    var name = PanelStore.NewToken(9) + ext;
    Directory.CreateDirectory(Path.Combine(store.LibraryDir, "logos"));
    await using (var output = File.Create(Path.Combine(store.LibraryDir, "logos", name))) await logo.CopyToAsync(output);
    lock (store.Gate) { a.LogoUrl = $"{BaseUrl(ctx)}/logos/{name}"; store.Save(); }
    return Results.Json(new { a.LogoUrl });
});

ds.MapGet("/status", async (HttpContext ctx) =>
{
    if (DirectAccountOf(ctx) is not { } a) return Unauthenticated();
    var listeners = (await IcecastStatus.MountsAsync(data.StreamServer)).GetValueOrDefault(a.Mount);
    return Results.Json(new { Ok = a.Active, Message = a.Active ? null : "This direct-stream plan has ended.", Listeners = listeners });
});

// -- Pages a browser opens

app.MapGet("/oauth/authorize", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString(), challenge = q["code_challenge"].ToString();
    // Any non-empty client_id passes, and no sign-in or consent page is shown. Google, unlike this
    // stub, rejects a client_id it does not know.
    if (!Uri.TryCreate(redirect, UriKind.Absolute, out var uri) || !uri.IsLoopback || string.IsNullOrEmpty(q["client_id"]))
        return Results.BadRequest("A loopback redirect_uri and a client_id are required.");
    var sep = redirect.Contains('?') ? "&" : "?";
    // Only S256 passes here. Google also accepts the plain challenge method, which this stub
    // answers with invalid_request.
    if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || challenge.Length == 0)
        return Results.Redirect($"{redirect}{sep}error=invalid_request&state={Uri.EscapeDataString(state)}");
    if (data.DirectStream.GoogleEmail is not { } email)
        return Results.Redirect($"{redirect}{sep}error=access_denied&state={Uri.EscapeDataString(state)}");
    var code = PanelStore.NewToken();
    lock (store.Gate) store.GoogleCodes[code] = new GoogleCode(challenge, redirect, email, DateTimeOffset.UtcNow.AddMinutes(5));
    return Results.Redirect($"{redirect}{sep}code={code}&state={Uri.EscapeDataString(state)}");
});

app.MapGet("/pay/{reference}", (string reference) => Results.Content(
    $"<html><body><h1>Order {System.Net.WebUtility.HtmlEncode(reference)}</h1><p>This stand-in takes no payments; the order stays pending.</p></body></html>",
    "text/html"));

app.MapGet("/logos/{file}", (string file) =>
    Path.Combine(store.LibraryDir, "logos", Path.GetFileName(file)) is var p && File.Exists(p)
        ? Results.File(p, p.EndsWith(".png") ? "image/png" : "image/jpeg") : Results.NotFound());

// -- Test only: the one way an order becomes paid (and its account is opened). Mapped only when
// the tests start the stand-in with --test-billing true.

if (app.Configuration["test-billing"] == "true")
app.MapPost("/_test/orders/{reference}/paid", (string reference) =>
{
    lock (store.Gate)
    {
        if (data.DirectStream.Orders.FirstOrDefault(o => o.Reference == reference) is not { } order) return Error(404, "Unknown order.");
        order.Status = "paid";
        if (!data.DirectStream.Accounts.Any(a => a.Email == order.Email))
            data.DirectStream.Accounts.Add(new DirectAccount
            {
                Email = order.Email, Plan = order.Plan, Mount = "/ds-" + order.Reference[4..].ToLowerInvariant(),
                SourcePassword = PanelStore.NewToken(12),
            });
        store.Save();
        return Results.Json(new { order.Status });
    }
});

app.Run();

record LoginBody(string? Login, string? Password, string? Code);
record NameBody(string? Name);
record CheckoutBody(string? Email, string? Plan, string? Gateway);
record DirectLoginBody(string? Email, string? Password);
record GoogleBody(string? Code, string? CodeVerifier, string? RedirectUri);
record SettingsBody(bool? ShowListeners);
record TitleBody(string? Title);
