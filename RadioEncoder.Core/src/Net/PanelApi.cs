/*
 * Wraps the panel's JSON-over-HTTP API in typed async calls for app endpoints, public listener
 * counts and the direct-stream service. Each call builds a request, sends it through SendAsync,
 * then passes the response to DecodeAsync, which returns the body as a JsonObject or throws
 * ApiException on a non-success status. Results are read field by field with fallbacks, or bound
 * to model types through Deserialize. App requests read the mutable Token property each time they
 * are built, so a token stored after sign-in applies to every later app call. Direct-stream calls
 * take their bearer token as an argument and never use Token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RadioEncoder.Core.Models;

namespace RadioEncoder.Core.Net;

public sealed class PanelApi
{
    public const string DefaultBaseUrl = "https://panel.example";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    // One HttpClient for the whole process (sockets are expensive). It has no Timeout of its own:
    // SendAsync limits each request, to DefaultTimeout unless the request gives its own.
    private static readonly HttpClient SharedClient = new()
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Either the client given to the constructor or the process-wide SharedClient.
    /// </summary>
    private readonly HttpClient _client;

    public string BaseUrl { get; }
    public string? Token { get; set; }

    public PanelApi(string baseUrl, string? token = null, HttpClient? client = null)
    {
        BaseUrl = baseUrl;
        Token = token;
        _client = client ?? SharedClient;
    }

    /// <summary>
    /// All trailing slashes are trimmed from BaseUrl, so a base given with or without a final slash
    /// yields the same single-slash path under api/app.
    /// </summary>
    private Uri Url(string path) => new(BaseUrl.TrimEnd('/') + "/api/app/" + path);

    /// <summary>
    /// Token is read when the request is built, not when the instance is created, so setting Token
    /// later changes the header of every later request; with a null Token no Authorization header
    /// is sent.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, bool jsonBody = false)
    {
        var req = new HttpRequestMessage(method, Url(path));
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (Token is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("MeltarelEncoder", "1.0"));
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("(Windows)"));
        return req;
    }

    // -- Endpoints

    public async Task<LoginResult> LoginAsync(string login, string password, string? code = null,
        string? device = null, CancellationToken ct = default)
    {
        // The login is trimmed but the password is sent as typed. A code is added, trimmed, only
        // when non-empty. A device is added whenever it is non-null, so an empty string is still
        // sent.
        var body = new JsonObject { ["login"] = login.Trim(), ["password"] = password, ["platform"] = "windows" };
        if (!string.IsNullOrEmpty(code)) body["code"] = code.Trim();
        if (device is not null) body["device"] = device;

        var req = Request(HttpMethod.Post, "login", jsonBody: true);
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // A missing token becomes an empty string, and a missing user or stations key gives a
        // default AppUser and an empty list. The Token property is not set here; the caller stores
        // the returned token.
        var data = await DecodeAsync(await SendAsync(req, ct), ct);
        return new LoginResult
        {
            Token = data["token"]?.GetValue<string>() ?? "",
            User = Deserialize<AppUser>(data["user"]),
            Stations = DeserializeStations(data["stations"]),
        };
    }

    public async Task<(AppUser User, List<Station> Stations)> MeAsync(CancellationToken ct = default)
    {
        var req = Request(HttpMethod.Get, "me");
        var data = await DecodeAsync(await SendAsync(req, ct), ct);
        // The same user and station shapes as in the login response, read with the current Token.
        return (Deserialize<AppUser>(data["user"]), DeserializeStations(data["stations"]));
    }

    public async Task<Station> StationAsync(int id, CancellationToken ct = default)
    {
        var req = Request(HttpMethod.Get, $"stations/{id}");
        // A response without a station key yields a default Station rather than an error.
        return Deserialize<Station>((await DecodeAsync(await SendAsync(req, ct), ct))["station"]);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Every failure is swallowed, including HTTP errors and cancellation, and the status is
        // never checked. Token is left unchanged either way.
        try
        {
            var req = Request(HttpMethod.Post, "logout");
            await SendAsync(req, ct);
        }
        catch
        {
        }
    }

    public async Task<PanelFolders> FoldersAsync(int stationId, CancellationToken ct = default)
    {
        var req = Request(HttpMethod.Get, $"stations/{stationId}/folders");
        // The whole response object is bound to PanelFolders, not a single key inside it.
        return Deserialize<PanelFolders>(await DecodeAsync(await SendAsync(req, ct), ct));
    }

    public async Task<PanelFolder> CreateFolderAsync(int stationId, string name, CancellationToken ct = default)
    {
        // The name is trimmed before it is sent; the created folder is read from the folder key.
        var body = new JsonObject { ["name"] = name.Trim() };
        var req = Request(HttpMethod.Post, $"stations/{stationId}/folders", jsonBody: true);
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return Deserialize<PanelFolder>((await DecodeAsync(await SendAsync(req, ct), ct))["folder"]);
    }

    public async Task<JsonObject> UploadRecordingAsync(
        int stationId, string filePath,
        PanelFolder? folder = null, string? title = null, DateTimeOffset? recordedAt = null,
        Action<long, long>? onProgress = null, CancellationToken ct = default)
    {
        // With no folder given, PanelFolder.Recordings is used; the folder_id field is sent only
        // for a folder that is not IsServerDefault.
        folder ??= PanelFolder.Recordings;
        var fileInfo = new FileInfo(filePath);
        // The length is read before the upload starts and passed with onProgress to ProgressStream
        // as the total size.
        var size = fileInfo.Length;

        using var content = new MultipartFormDataContent();
        // The file stream and multipart content are disposed when the method returns, so they must
        // stay open until the response has been read.
        await using var fileStream = File.OpenRead(filePath);
        var streamContent = new StreamContent(new ProgressStream(fileStream, size, onProgress));
        // The file part is always labelled audio/mpeg, whatever the file's extension.
        streamContent.Headers.ContentType = new MediaTypeHeaderValue("audio/mpeg");
        content.Add(streamContent, "file", Path.GetFileName(filePath));
        if (!string.IsNullOrEmpty(title)) content.Add(new StringContent(title), "title");
        // The time is converted to UTC and written in the round-trip "o" format, so an offset of
        // +02:00 at 14:00 is sent as 12:00 with a +00:00 offset.
        if (recordedAt is not null) content.Add(new StringContent(recordedAt.Value.ToUniversalTime().ToString("o")), "recorded_at");
        if (!folder.IsServerDefault)
            content.Add(new StringContent(folder.Id.ToString()), "folder_id");

        var req = Request(HttpMethod.Post, $"stations/{stationId}/recordings");
        req.Content = content;
        // Uses the optional timeout of SendAsync with a two-hour limit.
        var response = await SendAsync(req, ct, timeout: TimeSpan.FromHours(2));
        var data = await DecodeAsync(response, ct);
        // A missing or non-object asset gives an empty JsonObject, never null.
        return data["asset"] as JsonObject ?? new JsonObject();
    }

    public async Task<int?> StationListenersAsync(string slug, CancellationToken ct = default)
    {
        // Builds the request by hand under api/np instead of api/app and adds no Authorization
        // header even when Token is set. The slug is appended unescaped.
        var req = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUrl.TrimEnd('/') + "/api/np/" + slug));
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("MeltarelEncoder", "1.0"));
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("(Windows)"));
        var data = await DecodeAsync(await SendAsync(req, ct), ct);
        // Returns null when the listeners key is absent or holds JSON null.
        return data["listeners"]?.GetValue<int?>();
    }

    // -- Direct stream (shared panel account - api/direct-stream/*)

    private Uri DirectStreamUrl(string path) => new(BaseUrl.TrimEnd('/') + "/api/direct-stream/" + path);

    /// <summary>
    /// Same header set as Request, but the bearer token comes from the argument rather than the
    /// Token property.
    /// </summary>
    private HttpRequestMessage DirectStreamRequest(HttpMethod method, string path, string? bearerToken = null, bool jsonBody = false)
    {
        var req = new HttpRequestMessage(method, DirectStreamUrl(path));
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (bearerToken is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("MeltarelEncoder", "1.0"));
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("(Windows)"));
        return req;
    }

    private static void SetJsonBody(HttpRequestMessage req, JsonObject body)
    {
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
    }

    public async Task<DirectStreamPlans> DirectStreamPlansAsync(CancellationToken ct = default)
    {
        var req = DirectStreamRequest(HttpMethod.Get, "plans");
        var data = await DecodeAsync(await SendAsync(req, ct), ct);

        // Each plan entry falls back field by field: a missing bitrate becomes 128 and other
        // missing numbers 0, and a null entry yields a plan made wholly of defaults. A missing
        // plans array gives an empty list.
        var plans = (data["plans"] as JsonArray)?.Select(o => new DirectStreamPlan
        {
            Plan = o?["plan"]?.GetValue<string>() ?? "",
            Listeners = o?["listeners"]?.GetValue<int>() ?? 0,
            BitrateKbps = o?["bitrate_kbps"]?.GetValue<int>() ?? 128,
            AmountMinor = o?["amount_minor"]?.GetValue<int>() ?? 0,
        }).ToList() ?? [];

        // Null gateway entries become empty strings, so the list keeps the server's length and
        // order.
        var gateways = (data["gateways"] as JsonArray)?.Select(g => g?.GetValue<string>() ?? "").ToList() ?? [];

        // A missing currency falls back to USD.
        return new DirectStreamPlans
        {
            Currency = data["currency"]?.GetValue<string>() ?? "USD",
            Gateways = gateways,
            Plans = plans,
        };
    }

    public async Task<DirectStreamCheckout> DirectStreamCheckoutAsync(
        string email, string plan, string? gateway = null, CancellationToken ct = default)
    {
        // Sent without a bearer token. The email is trimmed and gateway is added only when
        // non-null.
        var body = new JsonObject { ["email"] = email.Trim(), ["plan"] = plan };
        if (gateway is not null) body["gateway"] = gateway;

        var req = DirectStreamRequest(HttpMethod.Post, "checkout", null, true);
        SetJsonBody(req, body);
        var data = await DecodeAsync(await SendAsync(req, ct), ct);

        // A missing checkout_url or reference throws ApiException with no status code even though
        // the HTTP call succeeded.
        return new DirectStreamCheckout
        {
            CheckoutUrl = data["checkout_url"]?.GetValue<string>()
                ?? throw new ApiException("No checkout URL returned.", null, false),
            Reference = data["reference"]?.GetValue<string>()
                ?? throw new ApiException("No order reference returned.", null, false),
        };
    }

    public async Task<DirectStreamAccount> DirectStreamLoginAsync(string email, string password, CancellationToken ct = default)
    {
        var body = new JsonObject { ["email"] = email.Trim(), ["password"] = password };

        var req = DirectStreamRequest(HttpMethod.Post, "login", null, true);
        SetJsonBody(req, body);
        var data = await DecodeAsync(await SendAsync(req, ct), ct);

        // The email as passed in, untrimmed, is the fallback when the response carries none.
        return ParseDirectStreamAccount(data, email);
    }

    public async Task<DirectStreamAccount> DirectStreamLoginWithGoogleAsync(string code, string codeVerifier, string redirectUri, CancellationToken ct = default)
    {
        // Forwards an authorization code, its code verifier and the redirect URI the code was
        // issued for; all three go to the server unchanged.
        var body = new JsonObject
        {
            ["code"] = code,
            ["code_verifier"] = codeVerifier,
            ["redirect_uri"] = redirectUri,
        };

        var req = DirectStreamRequest(HttpMethod.Post, "login/google", null, true);
        SetJsonBody(req, body);
        var data = await DecodeAsync(await SendAsync(req, ct), ct);

        // No fallback email is passed, so an account whose response lacks email gets an empty
        // string.
        return ParseDirectStreamAccount(data);
    }

    /// <summary>
    /// Email, plan, listen URL and API token default to empty strings, LogoUrl stays null when
    /// absent, and ShowListeners defaults to true.
    /// </summary>
    private static DirectStreamAccount ParseDirectStreamAccount(JsonObject data, string fallbackEmail = "")
    {
        return new DirectStreamAccount
        {
            Email = data["email"]?.GetValue<string>() ?? fallbackEmail,
            Plan = data["plan"]?.GetValue<string>() ?? "",
            ListenUrl = data["listen_url"]?.GetValue<string>() ?? "",
            LogoUrl = data["logo_url"]?.GetValue<string>(),
            ApiToken = data["api_token"]?.GetValue<string>() ?? "",
            Connection = Deserialize<StreamConnection>(data["connection"]),
            ShowListeners = data["show_listeners"]?.GetValue<bool>() ?? true,
        };
    }

    public async Task<bool> DirectStreamUpdateSettingsAsync(string token, bool showListeners, CancellationToken ct = default)
    {
        var body = new JsonObject { ["show_listeners"] = showListeners };

        var req = DirectStreamRequest(HttpMethod.Post, "settings", token, true);
        SetJsonBody(req, body);
        var data = await DecodeAsync(await SendAsync(req, ct), ct);
        // Returns the value the server reports, or the requested value if the response omits it.
        return data["show_listeners"]?.GetValue<bool>() ?? showListeners;
    }

    public async Task DirectStreamNowPlayingAsync(string token, string title, CancellationToken ct = default)
    {
        // Posting a title is best effort: network, timeout, HTTP and cancellation failures are all
        // swallowed, so callers never learn whether it arrived.
        try
        {
            var body = new JsonObject { ["title"] = title };

            var req = DirectStreamRequest(HttpMethod.Post, "now-playing", token, true);
            SetJsonBody(req, body);
            await SendAsync(req, ct);
        }
        catch
        {
        }
    }

    public async Task<string> DirectStreamUploadLogoAsync(string token, string filePath, CancellationToken ct = default)
    {
        var ext = Path.GetExtension(filePath);
        // Only a .png extension, in any case, gives image/png; any other extension, such as .gif,
        // is labelled image/jpeg.
        var mime = ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";

        using var content = new MultipartFormDataContent();
        await using var fileStream = File.OpenRead(filePath);
        var streamContent = new StreamContent(fileStream);
        streamContent.Headers.ContentType = new MediaTypeHeaderValue(mime);
        content.Add(streamContent, "logo", Path.GetFileName(filePath));

        var req = DirectStreamRequest(HttpMethod.Post, "logo", token);
        req.Content = content;
        var data = await DecodeAsync(await SendAsync(req, ct), ct);
        // A success response without logo_url throws ApiException with no status code.
        return data["logo_url"]?.GetValue<string>() ?? throw new ApiException("No logo URL returned.", null, false);
    }

    public async Task<DirectStreamStatus> DirectStreamStatusAsync(string token, CancellationToken ct = default)
    {
        var req = DirectStreamRequest(HttpMethod.Get, "status", token);
        var data = await DecodeAsync(await SendAsync(req, ct), ct);
        // A missing ok flag counts as true, and Listeners stays null when absent.
        return new DirectStreamStatus
        {
            Ok = data["ok"]?.GetValue<bool>() ?? true,
            Message = data["message"]?.GetValue<string>(),
            Listeners = data["listeners"]?.GetValue<int?>(),
        };
    }

    /// Poll a checkout order created through the panel.
    /// Calls GET /api/direct-stream/order-status?ref=[...] and returns the current status.
    public async Task<DirectStreamOrderStatus> DirectStreamOrderStatusAsync(string reference, CancellationToken ct = default)
    {
        // The reference is escaped so characters such as space or & cannot break the query; "A
        // B&C" becomes "A%20B%26C". No bearer token is sent.
        var encoded = Uri.EscapeDataString(reference);
        var req = DirectStreamRequest(HttpMethod.Get, $"order-status?ref={encoded}");
        // SendAsync is outside the try below, so network failures and timeouts still reach the
        // caller as ApiException.
        var res = await SendAsync(req, ct);

        // Any failure while decoding, including an HTTP error status turned into ApiException and
        // cancellation during the body read, is reported as status unknown instead of thrown.
        try
        {
            var data = await DecodeAsync(res, ct);

            var status = data["status"]?.GetValue<string>() ?? "unknown";
            DirectStreamAccount? account = null;

            // An account is parsed only when the response carries an email key; otherwise Account
            // stays null.
            if (data["email"] is not null)
            {
                account = ParseDirectStreamAccount(data);
            }

            string? reason = data["reason"]?.GetValue<string>();

            return new DirectStreamOrderStatus { Status = status, Account = account, Reason = reason };
        }
        catch (Exception)
        {
            return new DirectStreamOrderStatus { Status = "unknown" };
        }
    }

    // -- Helpers

    private List<Station> DeserializeStations(JsonNode? raw)
    {
        // Anything other than an array, including a missing key, gives an empty list rather than
        // an error.
        if (raw is not JsonArray arr) return [];
        return arr.Select(Deserialize<Station>).ToList();
    }

    private static T Deserialize<T>(JsonNode? node) where T : new()
    {
        // A missing node or a JSON null yields a freshly constructed T, so callers never receive
        // null.
        if (node is null) return new T();
        return node.Deserialize<T>(JsonOptions) ?? new T();
    }

    /// <summary>
    /// Requests without a timeout get DefaultTimeout; a client given to the constructor also keeps
    /// its own Timeout.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage req, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The linked source is cancelled either by the caller or after the timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            cts.CancelAfter(timeout ?? DefaultTimeout);
            // The response is returned whatever its status; checking the status is left to
            // DecodeAsync.
            return await _client.SendAsync(req, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation the caller did not request means a timeout, either the linked limit or
            // the client's Timeout, and becomes ApiException. Caller cancellation passes through
            // unchanged as OperationCanceledException.
            throw new ApiException("The panel took too long to answer.", null, false);
        }
        catch (HttpRequestException)
        {
            // Network-level failures carry no status code and never report two-factor.
            throw new ApiException("Cannot reach the panel. Check your internet connection.", null, false);
        }
    }

    /// <summary>
    /// The panel's error envelope (ErrorResource) is
    /// { message, errors?: { field: [messages] } } - the first validation
    /// message is the most specific thing to show the user.
    /// </summary>
    private static async Task<JsonObject> DecodeAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // The body is read as text first so both success and error responses are parsed the same
        // way.
        var text = await res.Content.ReadAsStringAsync(ct);
        JsonObject data;
        // Invalid JSON or a body that is not an object becomes an empty object, so later key
        // lookups return null instead of throwing.
        try { data = JsonNode.Parse(text) as JsonObject ?? []; }
        catch (JsonException) { data = []; }

        // On success the parsed object is returned even if empty; callers apply their own
        // defaults.
        if (res.IsSuccessStatusCode) return data;

        // Without a message key, a 503 gives "Request failed (503)".
        var message = data["message"]?.GetValue<string>() ?? $"Request failed ({(int)res.StatusCode})";
        // Only the first field's first message is used. For
        // {"message":"Invalid","errors":{"email":["Email taken"]}} the result is "Email taken".
        if (data["errors"] is JsonObject errors && errors.Count > 0 && errors.First().Value is JsonArray msgs && msgs.Count > 0)
            message = msgs[0]?.GetValue<string>() ?? message;

        // A 401 always replaces any server message, so a wrong-password response on that status
        // also shows the session text.
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            message = "Your session has expired. Please sign in again.";

        // The status code and two_factor_required flag travel with the message, letting callers
        // tell a second-factor prompt apart from other failures.
        throw new ApiException(
            message,
            (int)res.StatusCode,
            data["two_factor_required"]?.GetValue<bool>() ?? false);
    }
}
