using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FENSAREN.Api.Contracts;
using FENSAREN.Launcher.Api;

namespace FENSAREN.Launcher.Auth;

/// <summary>
/// Sign-in to the realm: the authorization code flow with PKCE (S256) and a redirect to a listener
/// on 127.0.0.1 (<see cref="CallbackPath"/>); the saved session, its refresh, and sign-out.
/// </summary>
public sealed class LoginService
{
    /// <summary>The path of the loopback redirect.</summary>
    private const string CallbackPath = "/oauth/callback";

    /// <summary>An access token this close to its expiry is refreshed before use.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    private readonly LauncherApiClient _api;
    private readonly ITokenStore _store;
    private readonly TimeProvider _time;

    public LoginService(LauncherApiClient api, ITokenStore store, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(time);
        _api = api;
        _store = store;
        _time = time;
    }

    /// <summary>
    /// The saved session of this realm, refreshed when its access token has expired; null when there
    /// is none, its sign-in has expired, or the realm refuses to refresh it.
    /// </summary>
    public async Task<StoredSession?> ResumeAsync(CancellationToken ct)
    {
        var session = _store.Load();
        if (session is null)
        {
            return null;
        }

        var now = _time.GetUtcNow();
        // The refresh token is past its expiry, so the sign-in is over. The file is removed so
        // later launches do not load it again.
        if (session.RefreshExpiresAtUtc <= now)
        {
            _store.Clear();
            return null;
        }

        // Refreshes early within RefreshMargin: access expiring at 10:00:30 with now at 10:00:00
        // gives 09:59:30, which is not after now, so it is refreshed.
        return session.AccessExpiresAtUtc - RefreshMargin > now ? session : await RefreshAsync(session, ct);
    }

    /// <summary>
    /// Signs in: opens the realm's sign-in page through <paramref name="agent"/>, waits up to
    /// <paramref name="timeout"/> for the redirect to the loopback listener, exchanges the code and
    /// saves the session.
    /// </summary>
    public async Task<StoredSession> LoginAsync(IAuthorizeUserAgent agent, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(agent);
        // 32 random bytes give a 43-character base64url verifier (44 Base64 characters minus one
        // '=').
        var verifier = Base64Url(RandomBytes(32));
        string challenge;
        using (var sha = SHA256.Create())
        {
            // S256 challenge: base64url of SHA-256 over the verifier's ASCII bytes. Only the
            // verifier, sent later at the exchange, proves this client started the flow.
            challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        // Ties the redirect to this attempt; WaitForCodeAsync answers a redirect carrying another
        // state with 404 and keeps waiting.
        var state = Base64Url(RandomBytes(16));
        // Listening starts before the page is opened, so a fast redirect still finds the listener.
        using var listener = StartListener(out var redirectUri);
        var authorize = new Uri(_api.ApiBase,
            "launcher/authorize?redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&code_challenge=" + Uri.EscapeDataString(challenge)
            + "&code_challenge_method=S256"
            + "&state=" + Uri.EscapeDataString(state));

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers both opening the page and waiting for the redirect.
        wait.CancelAfter(timeout);
        // Stopping the listener ends the wait for the redirect.
        using var stop = wait.Token.Register(listener.Stop);
        // The wait is started before OpenAsync. TestAccountUserAgent delivers the redirect and
        // awaits its response inside OpenAsync, and only this loop answers it.
        var callback = WaitForCodeAsync(listener, state);
        string code;
        // Stopping the listener makes the pending GetContextAsync fail with HttpListenerException
        // or ObjectDisposedException. These count as a timeout only when wait was cancelled; other
        // failures propagate unchanged.
        try
        {
            await agent.OpenAsync(authorize, wait.Token);
            code = await callback;
        }
        catch (Exception ex) when (wait.IsCancellationRequested
            && ex is OperationCanceledException or HttpListenerException or ObjectDisposedException)
        {
            // A cancelled caller token surfaces as cancellation; otherwise the deadline passed and
            // this is reported as a failed sign-in.
            ct.ThrowIfCancellationRequested();
            throw new LauncherRefusalException(RefusalCode.Auth,
                FormattableString.Invariant($"No sign-in arrived within {timeout.TotalSeconds:0} s; sign in again."), ex);
        }

        // Sends the same redirect URI as the authorize request and the verifier whose hash was the
        // challenge.
        var tokens = await _api.ExchangeCodeAsync(code, verifier, redirectUri, ct);
        var session = ToSession(tokens);
        _store.Save(session);
        return session;
    }

    /// <summary>Refreshes the saved session now (its access token was refused); null when there is
    /// none or the realm refuses to refresh it.</summary>
    public async Task<StoredSession?> RefreshNowAsync(CancellationToken ct)
    {
        var session = _store.Load();
        return session is null ? null : await RefreshAsync(session, ct);
    }

    /// <summary>Signs out: the refresh token is revoked at the realm and the saved session forgotten
    /// (also when the revoke fails).</summary>
    public async Task LogoutAsync(CancellationToken ct)
    {
        var session = _store.Load();
        try
        {
            if (session is not null)
            {
                await _api.RevokeAsync(session.RefreshToken, ct);
            }
        }
        catch (LauncherRefusalException refusal) when (refusal.Code == RefusalCode.Auth)
        {
            // The realm no longer accepts it anyway.
        }
        finally
        {
            // Runs after any failure too; a failure other than an Auth refusal still reaches the
            // caller, after the session is forgotten.
            _store.Clear();
        }
    }

    private async Task<StoredSession?> RefreshAsync(StoredSession session, CancellationToken ct)
    {
        LauncherTokenResponse tokens;
        try
        {
            tokens = await _api.RefreshAsync(session.RefreshToken, ct);
        }
        catch (LauncherRefusalException refusal) when (refusal.Code == RefusalCode.Auth)
        {
            // Revoked or expired at the realm: the saved sign-in is forgotten.
            _store.Clear();
            return null;
        }

        var renewed = ToSession(tokens);
        // The refresh token rotates on every refresh, so the renewed session is saved before
        // returning and the one just used is not kept.
        _store.Save(renewed);
        return renewed;
    }

    /// <summary>
    /// The shown name is the first non-blank of DisplayName, BattleTag and Email, else the user id:
    /// ("", "Ann#1", null) gives "Ann#1".
    /// </summary>
    private StoredSession ToSession(LauncherTokenResponse tokens) => new(
        _api.ApiBase.AbsoluteUri,
        new[] { tokens.User.DisplayName, tokens.User.BattleTag, tokens.User.Email }
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? tokens.User.Id.ToString(),
        tokens.AccessToken,
        tokens.ExpiresAtUtc,
        tokens.RefreshToken,
        tokens.RefreshExpiresAtUtc);

    /// <summary>The loopback listener on a free port of 127.0.0.1, and the redirect URI it answers.</summary>
    private static HttpListener StartListener(out string redirectUri)
    {
        // Port 0 lets the system choose a free port; the probe is stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        redirectUri = $"http://127.0.0.1:{port}{CallbackPath}";
        return listener;
    }

    /// <summary>Answers requests until the redirect with this sign-in's state arrives; returns its code.</summary>
    private static async Task<string> WaitForCodeAsync(HttpListener listener, string state)
    {
        while (true)
        {
            var context = await listener.GetContextAsync();
            var request = context.Request;
            // Requests to another path, or carrying another state, get 404 and the wait goes on.
            var ours = request.Url?.AbsolutePath == CallbackPath
                && string.Equals(request.QueryString["state"], state, StringComparison.Ordinal);
            if (!ours)
            {
                Respond(context, 404, "This is the FENSAREN launcher's sign-in listener.");
                continue;
            }

            var code = request.QueryString["code"];
            var error = request.QueryString["error"];
            // A callback with an error, or with no code, ends the sign-in with a refusal instead
            // of waiting further.
            if (!string.IsNullOrEmpty(code) && error is null)
            {
                Respond(context, 200, "You are signed in. Close this page and return to the FENSAREN launcher.");
                return code!;
            }

            Respond(context, 200, "The sign-in did not finish. Return to the FENSAREN launcher and sign in again.");
            throw new LauncherRefusalException(RefusalCode.Auth, error == "access_denied"
                ? "The sign-in was declined on the realm's page."
                : $"The realm's sign-in ended without a code ({error ?? "no code"}).");
        }
    }

    private static void Respond(HttpListenerContext context, int status, string text)
    {
        // The text is HTML-encoded before it goes into the page.
        var body = Encoding.UTF8.GetBytes(
            "<!doctype html><meta charset=\"utf-8\"><title>FENSAREN</title><p>" + WebUtility.HtmlEncode(text) + "</p>");
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        // Closing sends the response; each request is answered exactly once.
        context.Response.Close();
    }

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and the trailing '=' are
    /// dropped.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
