// Stand-in for the FENSAREN realm server (not the real one): the HTTP side, on 127.0.0.1 only.
// Sign-in pages (login, consent, register), the launcher's auth API (PKCE S256 code exchange, refresh,
// revoke, game token), the ladder API (schedule, client policy, bundle manifest / file links / gzip
// objects / bundle.zip, regions, launch ticket), the D2RLoader release download and the launcher
// update channel. API calls need a bearer access token (401 otherwise); answers are problem JSON on errors.
using System.Net;
using System.Text;
using System.Text.Json;
using FENSAREN.Api.Contracts;
using FENSAREN.Api.Json;

namespace FENSAREN.Stubs.Realm;

internal sealed class RealmServer
{
    private const string SessionCookie = "fensaren_session";
    private const string BrowserCookie = "fensaren_browser";

    private static readonly JsonSerializerOptions Json = ApiJson.CreateOptions();

    private readonly HttpListener _listener = new();
    private readonly RealmContent _content;
    private readonly SignIn _signIn;

    public RealmServer(Uri baseUri, RealmContent content, SignIn signIn)
    {
        BaseUri = baseUri;
        _content = content;
        _signIn = signIn;
        _listener.Prefixes.Add(baseUri.AbsoluteUri);
    }

    public Uri BaseUri { get; }

    public void Start() => _listener.Start();

    /// <summary>Answers requests until the process ends.</summary>
    public async Task RunAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath.Trim('/');
        try
        {
            Route(request, response, path, request.HttpMethod, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            try
            {
                Problem(response, 500, "server_error", ex.Message);
            }
            catch (Exception late) when (late is InvalidOperationException or HttpListenerException or IOException)
            {
                // The answer had already started; the client sees a broken response.
            }
        }
        finally
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} /{path} -> {response.StatusCode}");
            response.Close();
        }
    }

    private void Route(HttpListenerRequest request, HttpListenerResponse response, string path, string method, DateTimeOffset now)
    {
        string[] p;
        switch (method)
        {
            // ---------------------------------------------------- pages
            case "GET" when path == "login":
                LoginPage(request, response, Query(request).GetValueOrDefault("returnUrl"), now, null);
                return;
            case "POST" when path == "login":
                PostLogin(request, response, now);
                return;
            case "GET" when path == "launcher/authorize":
                AuthorizePage(request, response, now);
                return;
            case "POST" when path == "launcher/authorize":
                PostAuthorize(request, response, now);
                return;
            case "GET" when path == "register":
                Page(response, 200, "Create an account",
                    $"<p>The FENSAREN stand-in realm at {Html(BaseUri.AbsoluteUri)} has no registration: its one test account, "
                    + $"<b>{Html(_signIn.Login)}</b>, is given on its command line (--user, --password).</p>");
                return;

            // ---------------------------------------------------- launcher auth
            case "POST" when path == "auth/launcher/token":
            {
                var body = ReadJson<LauncherTokenRequest>(request);
                if (body is null)
                {
                    Problem(response, 400, "invalid_request", "The body must be {code, codeVerifier, redirectUri}.");
                    return;
                }
                var reason = _signIn.RedeemCode(body, now, out var tokens);
                if (reason is not null)
                {
                    Problem(response, 400, "invalid_grant", reason);
                    return;
                }
                Send(response, 200, tokens!);
                return;
            }
            case "POST" when path == "auth/launcher/refresh":
            {
                var tokens = _signIn.Refresh(ReadJson<RefreshTokenRequest>(request)?.RefreshToken, now);
                if (tokens is null)
                {
                    Unauthorized(response, "The refresh token is unknown, spent, revoked or expired.");
                    return;
                }
                Send(response, 200, tokens);
                return;
            }
            case "POST" when path == "auth/launcher/revoke":
                _signIn.Revoke(ReadJson<RefreshTokenRequest>(request)?.RefreshToken, now);
                response.StatusCode = 204;
                return;
            case "POST" when path == "auth/launcher/game-token":
                if (Bearer(request, response, now) is { } access)
                {
                    Send(response, 200, _signIn.NewGameToken(access, now));
                }
                return;
            case "POST" when path == "auth/launcher/game-token/revoke":
                if (!_signIn.RevokeGameToken(BearerText(request), now))
                {
                    Unauthorized(response, "A live game token is required.");
                    return;
                }
                response.StatusCode = 204;
                return;

            // ---------------------------------------------------- ladders
            case "GET" when path == "ladders/schedule":
                if (Bearer(request, response, now) is not null)
                {
                    var live = now >= _content.LadderStart && now < _content.LadderEnd;
                    Send(response, 200, new LadderScheduleResponse(now,
                        [new LadderScheduleEntry(RealmContent.LadderId, RealmContent.LadderName, _content.LadderStart, _content.LadderEnd,
                            _content.PolicyVersion, live, false)]));
                }
                return;
            case "GET" when Match(path, "ladders/*/client-policy", out p):
                if (Bearer(request, response, now) is not null && Ladder(response, p[0]))
                {
                    response.Headers["X-Ladder-Policy-Version"] = _content.PolicyVersion;
                    Bytes(response, 200, "application/json; charset=utf-8", _content.PolicyJson);
                }
                return;
            case "GET" when Match(path, "ladders/*/bundles/*/files/manifest", out p):
                if (Bearer(request, response, now) is not null && Bundle(response, p))
                {
                    Bytes(response, 200, "application/json; charset=utf-8", _content.ManifestBytes);
                }
                return;
            case "POST" when Match(path, "ladders/*/bundles/*/files", out p):
                if (Bearer(request, response, now) is not null && Bundle(response, p))
                {
                    var wanted = ReadJson<LadderBundleFileLinksRequest>(request)?.Sha256;
                    if (wanted is null || wanted.Count > 1000)
                    {
                        Problem(response, 400, "invalid_request", "The body must be {sha256: [...]} with at most 1000 entries.");
                        return;
                    }
                    Send(response, 200, new LadderBundleFileLinksResponse(wanted
                        .Where(sha => sha is not null && _content.GzipObjects.ContainsKey(sha))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(sha => new LadderBundleFileLink(sha, _content.BundlePath + "/objects/" + sha.ToUpperInvariant()))
                        .ToList()));
                }
                return;
            case "GET" when Match(path, "ladders/*/bundles/*/objects/*", out p):
                if (Bearer(request, response, now) is not null && Bundle(response, p))
                {
                    if (!_content.GzipObjects.TryGetValue(p[2], out var gzip))
                    {
                        Problem(response, 404, "not_found", "The bundle has no file object " + p[2] + ".");
                        return;
                    }
                    Bytes(response, 200, "application/gzip", gzip);
                }
                return;
            case "GET" when Match(path, "ladders/*/bundles/*/bundle.zip", out p):
                if (Bearer(request, response, now) is not null && Bundle(response, p))
                {
                    Bytes(response, 200, "application/zip", _content.BundleZip);
                }
                return;
            case "GET" when Match(path, "lobby/ladders/*/regions", out p):
                if (Bearer(request, response, now) is not null && Ladder(response, p[0]))
                {
                    Send(response, 200, RealmContent.Regions);
                }
                return;
            case "POST" when Match(path, "ladders/*/launch-ticket", out p):
                if (Bearer(request, response, now) is not null && Ladder(response, p[0]))
                {
                    LaunchTicket(request, response, now);
                }
                return;

            // ---------------------------------------------------- public downloads
            case "GET" when path == "downloads/d2rloader/" + _content.LoaderZipName:
                Bytes(response, 200, "application/zip", _content.LoaderZip);
                return;
            case "GET" when path == "updates/release.json" && _content.Channel is { } channel:
                Bytes(response, 200, "application/json", channel.ReleaseJson);
                return;
            case "GET" when path == "updates/release.sig" && _content.Channel is { } channel:
                Bytes(response, 200, "text/plain", Encoding.ASCII.GetBytes(channel.ReleaseSig));
                return;
            case "GET" when _content.Channel is { } channel && path == "updates/" + channel.ExeName:
                Bytes(response, 200, "application/octet-stream", channel.Exe);
                return;
        }
        Problem(response, 404, "not_found", $"{method} /{path} is not served by the FENSAREN stand-in realm.");
    }

    // ------------------------------------------------------------ sign-in pages

    private void LoginPage(HttpListenerRequest request, HttpListenerResponse response, string? returnUrl, DateTimeOffset now, string? error)
    {
        var token = _signIn.NewFormToken(Browser(request, response), now);
        Page(response, error is null ? 200 : 401, "Sign in",
            (error is null ? "" : $"<p class=\"error\">{Html(error)}</p>")
            + "<form method=\"post\" action=\"/login\">"
            + Hidden("__af", token) + Hidden("returnUrl", LocalReturn(returnUrl))
            + "<label>Login <input name=\"login\" autocomplete=\"username\"></label>"
            + "<label>Password <input name=\"password\" type=\"password\" autocomplete=\"current-password\"></label>"
            + "<button type=\"submit\">Sign in</button></form>"
            + "<p><a href=\"/register\">Create an account</a></p>");
    }

    private void PostLogin(HttpListenerRequest request, HttpListenerResponse response, DateTimeOffset now)
    {
        var form = Form(request);
        var returnUrl = LocalReturn(form.GetValueOrDefault("returnUrl"));
        if (!_signIn.TakeFormToken(form.GetValueOrDefault("__af"), Cookie(request, BrowserCookie), now))
        {
            Page(response, 400, "Sign in", "<p>The sign-in form expired or was sent twice. <a href=\"/login?returnUrl="
                + Html(Uri.EscapeDataString(returnUrl)) + "\">Sign in again</a>.</p>");
            return;
        }
        if (!_signIn.CheckPassword(form.GetValueOrDefault("login") ?? "", form.GetValueOrDefault("password") ?? ""))
        {
            LoginPage(request, response, returnUrl, now, "The login or the password is wrong.");
            return;
        }
        response.AppendHeader("Set-Cookie", $"{SessionCookie}={_signIn.NewSession()}; Path=/; HttpOnly; SameSite=Lax");
        SeeOther(response, returnUrl);
    }

    private void AuthorizePage(HttpListenerRequest request, HttpListenerResponse response, DateTimeOffset now)
    {
        var query = Query(request);
        var problem = AuthorizeProblem(query.GetValueOrDefault("redirect_uri"), query.GetValueOrDefault("code_challenge"), query.GetValueOrDefault("state"))
            ?? (query.TryGetValue("code_challenge_method", out var m) && m != "S256" ? "code_challenge_method must be S256." : null)
            ?? (query.TryGetValue("response_type", out var t) && t != "code" ? "response_type must be code." : null);
        if (problem is not null)
        {
            Page(response, 400, "Sign-in request refused", $"<p>{Html(problem)}</p>");
            return;
        }
        if (!_signIn.IsSignedIn(Cookie(request, SessionCookie)))
        {
            SeeOther(response, "/login?returnUrl=" + Uri.EscapeDataString(request.Url!.PathAndQuery));
            return;
        }
        var token = _signIn.NewFormToken(Browser(request, response), now);
        Page(response, 200, "Allow the FENSAREN launcher?",
            $"<p>The FENSAREN launcher on this computer asks to play as <b>{Html(_signIn.Login)}</b> on this realm.</p>"
            + "<form method=\"post\" action=\"/launcher/authorize\">"
            + Hidden("__af", token)
            + Hidden("redirect_uri", query["redirect_uri"]) + Hidden("code_challenge", query["code_challenge"]) + Hidden("state", query["state"])
            + "<button name=\"decision\" value=\"allow\">Allow</button> <button name=\"decision\" value=\"deny\">Deny</button></form>");
    }

    private void PostAuthorize(HttpListenerRequest request, HttpListenerResponse response, DateTimeOffset now)
    {
        var form = Form(request);
        if (!_signIn.IsSignedIn(Cookie(request, SessionCookie)))
        {
            Page(response, 401, "Not signed in", "<p>Sign in first, then allow the launcher again.</p>");
            return;
        }
        if (!_signIn.TakeFormToken(form.GetValueOrDefault("__af"), Cookie(request, BrowserCookie), now))
        {
            Page(response, 400, "Allow the FENSAREN launcher?", "<p>The form expired or was sent twice; start the sign-in in the launcher again.</p>");
            return;
        }
        var redirect = form.GetValueOrDefault("redirect_uri");
        var challenge = form.GetValueOrDefault("code_challenge");
        var state = form.GetValueOrDefault("state");
        if (AuthorizeProblem(redirect, challenge, state) is { } problem)
        {
            Page(response, 400, "Sign-in request refused", $"<p>{Html(problem)}</p>");
            return;
        }
        switch (form.GetValueOrDefault("decision"))
        {
            case "allow":
                var code = _signIn.NewCode(redirect!, challenge!, now);
                SeeOther(response, $"{redirect}?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state!)}");
                return;
            case "deny":
                SeeOther(response, $"{redirect}?error=access_denied&state={Uri.EscapeDataString(state!)}");
                return;
            default:
                Page(response, 400, "Allow the FENSAREN launcher?", "<p>decision must be allow or deny.</p>");
                return;
        }
    }

    /// <summary>Why an authorize request is refused: the redirect must be the launcher's loopback
    /// listener (http://127.0.0.1:&lt;port&gt;/oauth/callback), the challenge an S256 one, the state set.</summary>
    private static string? AuthorizeProblem(string? redirectUri, string? challenge, string? state)
    {
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != Uri.UriSchemeHttp
            || redirect.Host != "127.0.0.1" || redirect.AbsolutePath != "/oauth/callback"
            || redirect.UserInfo.Length > 0 || redirect.Query.Length > 0 || redirect.Fragment.Length > 0
            || !redirectUri!.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
        {
            return "redirect_uri must be the launcher's loopback address http://127.0.0.1:<port>/oauth/callback.";
        }
        if (!SignIn.IsChallenge(challenge))
        {
            return "code_challenge must be a PKCE S256 challenge (43 base64url characters).";
        }
        return string.IsNullOrEmpty(state) || state!.Length > 512 ? "state must be given (at most 512 characters)." : null;
    }

    // ------------------------------------------------------------ launch ticket

    private static void LaunchTicket(HttpListenerRequest request, HttpListenerResponse response, DateTimeOffset now)
    {
        var regions = ReadJson<LaunchTicketRequest>(request)?.RegionIds;
        if (regions is null || regions.Count is 0 or > 32)
        {
            Problem(response, 400, "invalid_request", "The body must be {regionIds: [...]} with 1 to 32 region ids.");
            return;
        }
        var unavailable = regions.Where(id => !RealmContent.Regions.Any(r => r.Id == id && r.Available)).ToList();
        if (unavailable.Count > 0)
        {
            Problem(response, 409, "region_unavailable", "No server is online in: " + string.Join(", ", unavailable) + ".");
            return;
        }
        Send(response, 200, new LaunchTicketResponse(SignIn.Random(), Guid.NewGuid().ToString("N"), now.AddMinutes(5)));
    }

    // ------------------------------------------------------------ request helpers

    /// <summary>The live access token of the request, or null after a 401.</summary>
    private Token? Bearer(HttpListenerRequest request, HttpListenerResponse response, DateTimeOffset now)
    {
        var token = _signIn.Find(BearerText(request), TokenKind.Access, now);
        if (token is null)
        {
            Unauthorized(response, "A live launcher access token is required (Authorization: Bearer).");
        }
        return token;
    }

    private static string? BearerText(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"];
        return header is not null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
    }

    private static bool Ladder(HttpListenerResponse response, string id)
    {
        if (Guid.TryParse(id, out var ladder) && ladder == RealmContent.LadderId)
        {
            return true;
        }
        Problem(response, 404, "ladder_not_found", $"There is no ladder {id}.");
        return false;
    }

    private bool Bundle(HttpListenerResponse response, string[] p)
    {
        if (!Ladder(response, p[0]))
        {
            return false;
        }
        if (Guid.TryParse(p[1], out var bundle) && bundle == _content.Manifest.BundleId)
        {
            return true;
        }
        Problem(response, 404, "bundle_not_found", $"Ladder {p[0]} has no bundle {p[1]}.");
        return false;
    }

    /// <summary>Matches a path against a pattern whose '*' segments are captured.</summary>
    private static bool Match(string path, string pattern, out string[] captured)
    {
        var segments = path.Split('/');
        var parts = pattern.Split('/');
        var values = new List<string>();
        captured = [];
        if (segments.Length != parts.Length)
        {
            return false;
        }
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i] == "*")
            {
                values.Add(Uri.UnescapeDataString(segments[i]));
            }
            else if (parts[i] != segments[i])
            {
                return false;
            }
        }
        captured = values.ToArray();
        return true;
    }

    private static T? ReadJson<T>(HttpListenerRequest request) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(ReadBody(request), Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static byte[] ReadBody(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static Dictionary<string, string> Form(HttpListenerRequest request) => Pairs(Encoding.UTF8.GetString(ReadBody(request)));

    private static Dictionary<string, string> Query(HttpListenerRequest request) => Pairs(request.Url!.Query.TrimStart('?'));

    private static Dictionary<string, string> Pairs(string text)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in text.Split(['&'], StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split(['='], 2);
            var key = WebUtility.UrlDecode(kv[0]);
            if (!pairs.ContainsKey(key))
            {
                pairs[key] = WebUtility.UrlDecode(kv.Length > 1 ? kv[1] : "");
            }
        }
        return pairs;
    }

    private static string? Cookie(HttpListenerRequest request, string name) =>
        (request.Headers["Cookie"] ?? "").Split(';')
            .Select(c => c.Trim().Split(['='], 2))
            .Where(c => c.Length == 2 && c[0] == name)
            .Select(c => c[1])
            .FirstOrDefault();

    /// <summary>The browser id the antiforgery tokens are bound to; a new browser gets one by cookie.</summary>
    private static string Browser(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (Cookie(request, BrowserCookie) is { Length: > 0 } known)
        {
            return known;
        }
        var browser = SignIn.Random();
        response.AppendHeader("Set-Cookie", $"{BrowserCookie}={browser}; Path=/; HttpOnly; SameSite=Lax");
        return browser;
    }

    /// <summary>A return address on this site only (a path starting with one '/'); anything else is "/".</summary>
    private static string LocalReturn(string? url) =>
        url is not null && url.StartsWith("/", StringComparison.Ordinal) && !url.StartsWith("//", StringComparison.Ordinal) && !url.Contains('\\')
            ? url
            : "/";

    // ------------------------------------------------------------ response helpers

    private static void SeeOther(HttpListenerResponse response, string location)
    {
        response.StatusCode = 303;
        response.RedirectLocation = location;
    }

    private static void Send<T>(HttpListenerResponse response, int status, T body) =>
        Bytes(response, status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(body, Json));

    private static void Unauthorized(HttpListenerResponse response, string detail)
    {
        response.AppendHeader("WWW-Authenticate", "Bearer");
        Problem(response, 401, "unauthorized", detail);
    }

    private static void Problem(HttpListenerResponse response, int status, string code, string detail) =>
        Bytes(response, status, "application/problem+json",
            JsonSerializer.SerializeToUtf8Bytes(new { type = "about:blank", title = code.Replace('_', ' '), status, code, detail }, Json));

    private static void Page(HttpListenerResponse response, int status, string title, string body) =>
        Bytes(response, status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{Html(title)} - FENSAREN (stand-in realm)</title></head>"
            + $"<body><h1>{Html(title)}</h1>{body}<p><small>FENSAREN stand-in realm, not the real one.</small></p></body></html>"));

    private static void Bytes(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    private static string Hidden(string name, string value) => $"<input type=\"hidden\" name=\"{name}\" value=\"{Html(value)}\">";

    private static string Html(string text) => WebUtility.HtmlEncode(text);
}
