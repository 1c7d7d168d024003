/*
 * Signs a direct-stream account in with Google through the desktop loopback flow: a PKCE verifier
 * and its S256 challenge, a state value, a listener on a free 127.0.0.1 port as the redirect URI,
 * the system browser opened at the authorization page, and the redirect awaited (denied, or no
 * answer within the time limit because the browser was closed, counts as cancelled). The code is
 * then exchanged by the panel through PanelApi.DirectStreamLoginWithGoogleAsync. The app's Google
 * client id comes from RADIOENCODER_GOOGLE_CLIENT_ID and the authorization address from
 * RADIOENCODER_GOOGLE_AUTH_URL (Google's by default).
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

[assembly: InternalsVisibleTo("RadioEncoder.Core.Tests")]

namespace RadioEncoder.Core.Net;

/// <summary>A Google sign-in that did not finish; UserCancelled when the user backed out.</summary>
public sealed class GoogleSignInException(string message, bool userCancelled) : Exception(message)
{
    public bool UserCancelled { get; } = userCancelled;
}

public static class DirectStreamGoogleSignIn
{
    private const string GoogleAuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    private static readonly TimeSpan TimeLimit = TimeSpan.FromMinutes(5);

    /// <summary>Opens the authorization page; the system browser unless a test stands in for it.</summary>
    internal static Action<string> OpenBrowser = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public static async Task<DirectStreamAccount> SignInAsync(PanelApi api)
    {
        var clientId = Environment.GetEnvironmentVariable("RADIOENCODER_GOOGLE_CLIENT_ID");
        if (string.IsNullOrWhiteSpace(clientId))
            throw new GoogleSignInException("Google sign-in is not set up in this build.", false);
        var authUrl = Environment.GetEnvironmentVariable("RADIOENCODER_GOOGLE_AUTH_URL") is { Length: > 0 } u ? u : GoogleAuthUrl;

        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // A free loopback port: taken from the system, released, then bound by the listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var redirectUri = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        var url = authUrl + (authUrl.Contains('?') ? "&" : "?") + string.Join("&",
            $"client_id={Uri.EscapeDataString(clientId)}", $"redirect_uri={Uri.EscapeDataString(redirectUri)}",
            "response_type=code", "scope=openid%20email%20profile", $"state={state}",
            $"code_challenge={challenge}", "code_challenge_method=S256");
        try { OpenBrowser(url); }
        catch (Exception e) { throw new GoogleSignInException("Could not open the browser: " + e.Message, false); }

        using var limit = new CancellationTokenSource(TimeLimit);
        while (true)
        {
            var next = listener.GetContextAsync();
            if (await Task.WhenAny(next, Task.Delay(Timeout.Infinite, limit.Token)) != next)
                throw new GoogleSignInException("Google sign-in was closed before it finished.", true);
            var ctx = await next;
            var query = ctx.Request.QueryString;
            // Anything else the browser asks for (a favicon) is not the redirect.
            if (query["code"] is null && query["error"] is null)
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                continue;
            }
            var page = Encoding.UTF8.GetBytes("<html><body>You can close this tab and return to Radio Encoder.</body></html>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(page);
            ctx.Response.Close();

            if (query["error"] is { } error)
                throw new GoogleSignInException("Google sign-in was cancelled (" + error + ").", error == "access_denied");
            if (query["state"] != state)
                throw new GoogleSignInException("Google sign-in answered for another request.", false);
            return await api.DirectStreamLoginWithGoogleAsync(query["code"]!, verifier, redirectUri);
        }
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
