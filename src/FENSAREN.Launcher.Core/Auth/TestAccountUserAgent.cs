using System.Net;
using System.Text.RegularExpressions;
using FENSAREN.Launcher.Api;

namespace FENSAREN.Launcher.Auth;

/// <summary>
/// Runs the browser leg for one local test-account login, with the same
/// two forms a person fills in:
/// 1. the site's local sign-in (username/password form, with the site's
///    antiforgery token), so the consent page gets an authenticated user;
/// 2. the consent form (the antiforgery token again, decision=allow).
/// The consent redirect is then delivered to the launcher's loopback listener;
/// the page it serves is not read. This drives both round trips over HttpClient.
///
/// Refuses a site that is not loopback: a local account's password is never sent
/// anywhere else.
///
/// A consent redirect that does not point at the launcher's loopback callback
/// is refused.
/// </summary>
public sealed partial class TestAccountUserAgent : IAuthorizeUserAgent
{
    private readonly HttpClient _site;
    private readonly HttpClient _loopback;
    private readonly string _login;
    private readonly string _password;

    public TestAccountUserAgent(HttpClient site, HttpClient loopback, string login, string password)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(loopback);
        ArgumentException.ThrowIfNullOrEmpty(login);
        ArgumentException.ThrowIfNullOrEmpty(password);
        // Checked before the credentials are stored, so no instance exists for a site that is not
        // loopback.
        if (site.BaseAddress is null || !LauncherApiClient.IsLoopback(site.BaseAddress))
        {
            throw new LauncherRefusalException(RefusalCode.Auth,
                "Test-account sign-in is only allowed against a site on localhost or 127.0.0.1.");
        }
        _site = site;
        _loopback = loopback;
        _login = login;
        _password = password;
    }

    public string Description => $"test account \"{_login}\" (sign-in and consent forms completed programmatically; no browser)";

    public async Task OpenAsync(Uri authorizeUrl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(authorizeUrl);
        // The authorize request's path and query, used both as the sign-in returnUrl and as the
        // consent page to fetch.
        var local = authorizeUrl.PathAndQuery;
        var query = ParseQuery(authorizeUrl.Query);

        // 1. Local sign-in: the site's form, returning to the authorize request.
        var antiforgery = await AntiforgeryAsync("login?returnUrl=" + Uri.EscapeDataString(local), ct);
        using (var login = await PostFormAsync("login", new()
        {
            ["__af"] = antiforgery,
            ["login"] = _login,
            ["password"] = _password,
            ["returnUrl"] = local,
        }, ct))
        {
            // Only 303 See Other counts as a successful sign-in; any other status is refused with
            // its code.
            if (login.StatusCode != HttpStatusCode.RedirectMethod)
            {
                throw new LauncherRefusalException(RefusalCode.Auth,
                    $"The test account could not sign in ({(int)login.StatusCode}).");
            }
        }

        // 2. The consent decision, with a fresh antiforgery token (the sign-in
        //    redirect may have rotated it).
        antiforgery = await AntiforgeryAsync(local.TrimStart('/'), ct);
        // Echoes the authorize request's query values; a missing one is sent as an empty string.
        using var decision = await PostFormAsync("launcher/authorize", new()
        {
            ["__af"] = antiforgery,
            ["redirect_uri"] = query.GetValueOrDefault("redirect_uri") ?? "",
            ["code_challenge"] = query.GetValueOrDefault("code_challenge") ?? "",
            ["state"] = query.GetValueOrDefault("state") ?? "",
            ["decision"] = "allow",
        }, ct);
        var redirect = decision.Headers.Location;
        // The Location must be absolute before its parts can be checked below.
        if (decision.StatusCode != HttpStatusCode.RedirectMethod || redirect is null || !redirect.IsAbsoluteUri)
        {
            throw new LauncherRefusalException(RefusalCode.Auth,
                $"The consent page did not redirect to the launcher ({(int)decision.StatusCode}).");
        }
        // Null when redirect_uri is missing or not absolute, which the next check refuses.
        var expectedRedirect = Uri.TryCreate(query.GetValueOrDefault("redirect_uri"), UriKind.Absolute, out var p) ? p : null;
        if (redirect.Scheme != Uri.UriSchemeHttp
            || redirect.Host != "127.0.0.1"
            || redirect.AbsolutePath != "/oauth/callback"
            || expectedRedirect is null
            || !string.Equals(redirect.GetLeftPart(UriPartial.Path), expectedRedirect.GetLeftPart(UriPartial.Path), StringComparison.Ordinal)
            || redirect.Port != expectedRedirect.Port)
        {
            throw new LauncherRefusalException(RefusalCode.Auth,
                "The consent page redirected somewhere other than the launcher's loopback listener.");
        }

        // Deliver the redirect to the loopback listener; the page it serves is not read.
        using var result = await _loopback.GetAsync(redirect, ct);
    }

    private async Task<string> AntiforgeryAsync(string path, CancellationToken ct)
    {
        // Paths are passed without a leading '/', so they resolve under the path of the site's
        // BaseAddress instead of replacing it.
        using var page = await _site.GetAsync(new Uri(path, UriKind.Relative), ct);
        var html = await page.Content.ReadAsStringAsync(ct);
        if (page.StatusCode != HttpStatusCode.OK)
        {
            throw new LauncherRefusalException(RefusalCode.Auth,
                $"GET /{path.Split('?')[0]} gave {(int)page.StatusCode}.");
        }
        var match = AntiforgeryField().Match(html);
        if (!match.Success)
        {
            throw new LauncherRefusalException(RefusalCode.Auth, $"/{path.Split('?')[0]} has no antiforgery field.");
        }
        // The value comes from an HTML attribute, so entities are decoded: "a&amp;b" becomes
        // "a&b".
        return WebUtility.HtmlDecode(match.Groups[1].Value);
    }

    private async Task<HttpResponseMessage> PostFormAsync(string path, Dictionary<string, string> fields, CancellationToken ct)
    {
        using var content = new FormUrlEncodedContent(fields);
        return await _site.PostAsync(new Uri(path, UriKind.Relative), content, ct);
    }

    /// <summary>
    /// For a repeated key the first value wins, and a key without '=' maps to "":
    /// "?a=1&amp;a=2&amp;b" gives a="1", b="".
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query) =>
        query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => Uri.UnescapeDataString(p[0]), StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => Uri.UnescapeDataString(g.First().Length > 1 ? g.First()[1] : ""),
                StringComparer.Ordinal);

    /// <summary>
    /// Matches only double-quoted attributes with name before value.
    /// </summary>
    [GeneratedRegex("name=\"__af\" value=\"([^\"]+)\"", RegexOptions.CultureInvariant)]
    private static partial Regex AntiforgeryField();

    public override string ToString() => Description;
}
