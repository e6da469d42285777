using System.Net.Http.Json;
using System.Text.Json;
using FENSAREN.Api.Contracts;
using FENSAREN.Api.Json;

namespace FENSAREN.Launcher.Api;

/// <summary>
/// The launcher's client of the ladder API.
///
/// The launcher always talks to one API origin (https, plain http only on
/// loopback). There is no path fallback and no second candidate: a request
/// that fails is a failure, named as one.
///
/// Tokens are sent as Authorization: Bearer headers only, never as URL
/// material. Response bodies are size-capped. A response the launcher does not
/// understand is a refusal, not a guess.
/// </summary>
public sealed class LauncherApiClient
{
    /// <summary>The policy-version response header the client-policy endpoint sends.</summary>
    public const string PolicyVersionHeader = "X-Ladder-Policy-Version";

    /// <summary>
    /// 16 MiB (16,777,216 bytes) is the cap for any JSON response body.
    /// </summary>
    private const int MaxJsonBytes = 16 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = ApiJson.CreateOptions();

    private readonly HttpClient _http;

    /// <summary>
    /// Binds the client to an HttpClient whose base address is the API origin;
    /// every request below resolves from it.
    /// </summary>
    public LauncherApiClient(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        if (http.BaseAddress is null)
        {
            throw new LauncherRefusalException(RefusalCode.Usage, "The API client needs a base address.");
        }
        // Normalized once, so Resolve compares against one canonical origin and relative paths
        // land under the base path.
        ApiBase = NormalizeBase(http.BaseAddress);
        _http = http;
    }

    /// <summary>The site origin every request is made against.</summary>
    public Uri ApiBase { get; }

    /// <summary>
    /// Validates and normalizes an API base: an absolute https origin (loopback http is
    /// allowed for development). Refuses user-info, query or fragment. The result
    /// always ends with a slash.
    /// </summary>
    public static Uri NormalizeBase(Uri value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!value.IsAbsoluteUri || value.UserInfo.Length > 0 || value.Query.Length > 0 || value.Fragment.Length > 0)
        {
            throw new LauncherRefusalException(RefusalCode.Usage, $"The API address {value} must be an absolute URL without user info, query or fragment.");
        }
        // Plain http is allowed only when the host is loopback.
        if (value.Scheme != Uri.UriSchemeHttps && !(value.Scheme == Uri.UriSchemeHttp && IsLoopback(value)))
        {
            throw new LauncherRefusalException(RefusalCode.Usage, $"The API address {value} must be https (plain http only on localhost or 127.0.0.1).");
        }
        var text = value.GetLeftPart(UriPartial.Path);
        return new Uri(text.EndsWith('/') ? text : text + "/", UriKind.Absolute);
    }

    /// <summary>
    /// The production API client: no automatic redirects, no cookies, and the
    /// system proxy settings for every origin that is not loopback.
    /// </summary>
    public static HttpClient CreateHttpClient(Uri apiBase)
    {
        var normalized = NormalizeBase(apiBase);
        // Without automatic redirects, a 3xx comes back as a non-success status and EnsureAsync
        // turns it into a refusal, so a request is never followed elsewhere.
        return new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            // Loopback is always direct — never through a system or ambient proxy;
            // every other origin honors the system proxy settings.
            UseProxy = !IsLoopback(normalized),
            // No silent decompression of API bodies.
            AutomaticDecompression = System.Net.DecompressionMethods.None,
        })
        {
            BaseAddress = normalized,
            Timeout = TimeSpan.FromMinutes(5),
        };
    }

    /// <summary>True for a loopback origin (127.0.0.1, localhost).</summary>
    public static bool IsLoopback(Uri value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return value.IsLoopback || string.Equals(value.Host, "localhost", StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------ auth

    /// <summary>Exchanges the loopback authorization code for the first token pair.</summary>
    public Task<LauncherTokenResponse> ExchangeCodeAsync(string code, string codeVerifier, string redirectUri, CancellationToken ct)
        => PostJsonAsync<LauncherTokenRequest, LauncherTokenResponse>("auth/launcher/token", new LauncherTokenRequest(code, codeVerifier, redirectUri), null, ct);

    /// <summary>Rotates the refresh token.</summary>
    public Task<LauncherTokenResponse> RefreshAsync(string refreshToken, CancellationToken ct)
        => PostJsonAsync<RefreshTokenRequest, LauncherTokenResponse>("auth/launcher/refresh", new RefreshTokenRequest(refreshToken), null, ct);

    /// <summary>Revokes a refresh token so a stolen one cannot be replayed.</summary>
    public async Task RevokeAsync(string refreshToken, CancellationToken ct)
    {
        // No Authorization header is sent; the refresh token in the body is the only credential.
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve("auth/launcher/revoke"))
        {
            Content = JsonContent.Create(new RefreshTokenRequest(refreshToken), options: Json),
        };
        using var response = await _http.SendAsync(request, ct);
        await EnsureAsync(response, "auth/launcher/revoke", ct);
    }

    /// <summary>Requests a game token for the game client.</summary>
    public Task<GameTokenResponse> GameTokenAsync(string accessToken, CancellationToken ct)
        => PostEmptyAsync<GameTokenResponse>("auth/launcher/game-token", accessToken, ct);

    /// <summary>Revokes a game token, authenticating with the game token itself.</summary>
    public async Task RevokeGameTokenAsync(string gameToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve("auth/launcher/game-token/revoke"));
        // Authenticated with the game token, not the launcher access token.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", gameToken);
        // An empty body, so the POST carries Content-Length: 0.
        request.Content = new ByteArrayContent(Array.Empty<byte>());
        using var response = await _http.SendAsync(request, ct);
        await EnsureAsync(response, "auth/launcher/game-token/revoke", ct);
    }

    // ------------------------------------------------------------ catalog

    /// <summary>The launcher's ladder catalog.</summary>
    public Task<LadderScheduleResponse> ScheduleAsync(string accessToken, CancellationToken ct)
        => GetJsonAsync<LadderScheduleResponse>("ladders/schedule", accessToken, ct);

    /// <summary>
    /// The ladder policy document plus the X-Ladder-Policy-Version response
    /// header, when present.
    /// </summary>
    public async Task<(LadderResponse Ladder, string? PolicyVersion)> ClientPolicyAsync(Guid ladderId, string accessToken, CancellationToken ct)
    {
        var path = $"ladders/{ladderId}/client-policy";
        using var request = Authorized(HttpMethod.Get, path, accessToken);
        // Headers-only completion keeps HttpClient from buffering the body, so the size cap in
        // ReadLimitedAsync applies before the bytes are held in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureAsync(response, path, ct);
        var ladder = await ReadJsonAsync<LadderResponse>(response, path, ct);
        // Read after the body. Only the first value counts, and a missing header gives null.
        var policyVersion = response.Headers.TryGetValues(PolicyVersionHeader, out var values)
            ? values.FirstOrDefault()
            : null;
        return (ladder, policyVersion);
    }

    // ------------------------------------------------------------ bundle

    /// <summary>The manifest bytes, capped at <paramref name="maxBytes"/>.</summary>
    public Task<byte[]> ManifestBytesAsync(string filesPath, string? accessToken, long maxBytes, CancellationToken ct)
        => GetBytesAsync(filesPath.TrimEnd('/') + "/manifest", accessToken, maxBytes, ct);

    /// <summary>Resolves download URLs for file objects by their SHA-256.</summary>
    public Task<LadderBundleFileLinksResponse> FileLinksAsync(string filesPath, IReadOnlyList<string> sha256, string? accessToken, CancellationToken ct)
        => PostJsonAsync<LadderBundleFileLinksRequest, LadderBundleFileLinksResponse>(filesPath, new LadderBundleFileLinksRequest(sha256), accessToken, ct);

    /// <summary>
    /// A gzip-compressed file object; returns the inflated bytes, refusing
    /// anything that inflates beyond <paramref name="expectedSize"/>.
    /// </summary>
    public async Task<byte[]> FileObjectAsync(string url, string? accessToken, long expectedSize, CancellationToken ct)
    {
        // The compressed download may be up to 1.5 times the signed size plus 1 MiB, e.g. 10 MiB
        // expected allows 16 MiB. This leaves room for data that does not shrink, plus gzip
        // overhead.
        var gzipped = await GetBytesAsync(url, accessToken, expectedSize + expectedSize / 2 + (1 << 20), ct);
        using var inflater = new System.IO.Compression.GZipStream(new MemoryStream(gzipped, writable: false), System.IO.Compression.CompressionMode.Decompress);
        // MemoryStream capacity is an int, so the pre-size is clamped.
        using var output = new MemoryStream(expectedSize > int.MaxValue ? int.MaxValue : (int)expectedSize);
        var buffer = new byte[80 * 1024];
        long total = 0;
        try
        {
            int read;
            while ((read = await inflater.ReadAsync(buffer.AsMemory(), ct)) > 0)
            {
                total += read;
                // Checked before Write, so the output never holds more than expectedSize bytes.
                if (total > expectedSize)
                {
                    throw new LauncherRefusalException(RefusalCode.Bundle, "A file object inflates beyond its signed size.");
                }
                output.Write(buffer, 0, read);
            }
        }
        catch (InvalidDataException invalid)
        {
            throw new LauncherRefusalException(RefusalCode.Bundle, "A file object is not valid gzip.", invalid);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Streams the bundle zip into <paramref name="destination"/>, capped at
    /// <paramref name="maxBytes"/>; returns the number of bytes written.
    /// </summary>
    public async Task<long> DownloadArchiveAsync(string downloadPath, string? accessToken, Stream destination, long maxBytes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(destination);
        using var request = Authorized(HttpMethod.Get, downloadPath, accessToken);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureAsync(response, downloadPath, ct);
        // An advertised oversize is refused before any byte reaches the destination. A missing
        // length falls through to the counting loop, which also catches a body longer than its
        // header.
        if (response.Content.Headers.ContentLength is { } advertised && advertised > maxBytes)
        {
            throw new LauncherRefusalException(RefusalCode.Bundle, $"The bundle zip has {advertised} bytes; the limit is {maxBytes}.");
        }
        using var body = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[80 * 1024];
        long total = 0;
        int read;
        while ((read = await body.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            total += read;
            // Checked before the write, so the destination never receives more than maxBytes. On
            // refusal it keeps the bytes already written.
            if (total > maxBytes)
            {
                throw new LauncherRefusalException(RefusalCode.Bundle, $"The bundle zip exceeds {maxBytes} bytes.");
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        return total;
    }

    // ------------------------------------------------------------ regions

    /// <summary>
    /// The ladder's server regions: GET lobby/ladders/{ladderId}/regions with a
    /// launcher access token, in the order the API returns them.
    /// </summary>
    public Task<IReadOnlyList<LobbyRegionResponse>> RegionsAsync(Guid ladderId, string accessToken, CancellationToken ct)
        => GetJsonAsync<IReadOnlyList<LobbyRegionResponse>>($"lobby/ladders/{ladderId}/regions", accessToken, ct);

    /// <summary>
    /// POST launch-ticket for the ladder with the given selection; refusals
    /// come back as a <see cref="LauncherRefusalException"/>.
    /// </summary>
    public Task<LaunchTicketResponse> LaunchTicketAsync(Guid ladderId, LaunchTicketRequest request, string accessToken, CancellationToken ct)
        => PostJsonAsync<LaunchTicketRequest, LaunchTicketResponse>($"ladders/{ladderId}/launch-ticket", request, accessToken, ct);

    // ------------------------------------------------------------ internals

    private async Task<T> GetJsonAsync<T>(string path, string accessToken, CancellationToken ct)
    {
        using var request = Authorized(HttpMethod.Get, path, accessToken);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureAsync(response, path, ct);
        return await ReadJsonAsync<T>(response, path, ct);
    }

    private async Task<TResponse> PostJsonAsync<TRequest, TResponse>(string path, TRequest body, string? accessToken, CancellationToken ct)
    {
        using var request = Authorized(HttpMethod.Post, path, accessToken);
        request.Content = JsonContent.Create(body, options: Json);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureAsync(response, path, ct);
        return await ReadJsonAsync<TResponse>(response, path, ct);
    }

    private async Task<T> PostEmptyAsync<T>(string path, string accessToken, CancellationToken ct)
    {
        using var request = Authorized(HttpMethod.Post, path, accessToken);
        request.Content = new ByteArrayContent(Array.Empty<byte>());
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureAsync(response, path, ct);
        return await ReadJsonAsync<T>(response, path, ct);
    }

    private async Task<byte[]> GetBytesAsync(string path, string? accessToken, long maxBytes, CancellationToken ct)
    {
        using var request = Authorized(HttpMethod.Get, path, accessToken);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureAsync(response, path, ct);
        return await ReadLimitedAsync(response, maxBytes, path, ct);
    }

    private HttpRequestMessage Authorized(HttpMethod method, string path, string? accessToken)
    {
        var request = new HttpRequestMessage(method, Resolve(path));
        if (accessToken is not null)
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }
        return request;
    }

    /// <summary>
    /// Resolves a server-supplied path against the normalized API base. An
    /// absolute http(s) URL is accepted only when it is on the launcher's own API
    /// origin; another host is a refusal, because tokens are only ever sent there.
    /// A relative path starting with "//", or holding a backslash or "..", is refused.
    /// </summary>
    internal Uri Resolve(string path)
    {
        // The scheme test matters because a rooted path like "/x" can parse as an absolute file
        // URI on Unix; it must take the relative branch instead.
        if (Uri.TryCreate(path, UriKind.Absolute, out var absolute)
            && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
        {
            // The authority includes scheme and port, so an http URL on the same host is refused
            // when the base is https.
            if (!string.Equals(absolute.GetLeftPart(UriPartial.Authority), ApiBase.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            {
                throw new LauncherRefusalException(RefusalCode.Api, $"The API pointed at another host ({absolute.GetLeftPart(UriPartial.Authority)}); tokens are only sent to {ApiBase}.");
            }
            return absolute;
        }
        // "//host" would be a scheme-relative reference to another host, and ".." could climb
        // above the base path. Backslashes are refused outright.
        if (path.StartsWith("//", StringComparison.Ordinal) || path.Contains('\\', StringComparison.Ordinal) || path.Contains("..", StringComparison.Ordinal))
        {
            throw new LauncherRefusalException(RefusalCode.Api, "The API sent a path the launcher does not follow.");
        }
        return new Uri(ApiBase, path.TrimStart('/'));
    }

    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, string path, CancellationToken ct)
    {
        var bytes = await ReadLimitedAsync(response, MaxJsonBytes, path, ct);
        try
        {
            // A literal JSON null body is a refusal instead of a null result.
            return JsonSerializer.Deserialize<T>(bytes, Json)
                ?? throw new LauncherRefusalException(RefusalCode.Api, $"{path} returned an empty body.");
        }
        catch (JsonException ex)
        {
            throw new LauncherRefusalException(RefusalCode.Api, $"{path} returned JSON the launcher does not accept: {ex.Message}", ex);
        }
    }

    private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, long maxBytes, string path, CancellationToken ct)
    {
        // Content-Length may be absent or wrong; the counting loop below enforces the cap either
        // way.
        if (response.Content.Headers.ContentLength is { } advertised && advertised > maxBytes)
        {
            throw new LauncherRefusalException(RefusalCode.Api, $"{path} returned {advertised} bytes; at most {maxBytes} are accepted.");
        }
        using var body = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[80 * 1024];
        long total = 0;
        int read;
        while ((read = await body.ReadAsync(chunk.AsMemory(), ct)) > 0)
        {
            total += read;
            // Checked before Write, so the buffer never holds more than maxBytes.
            if (total > maxBytes)
            {
                throw new LauncherRefusalException(RefusalCode.Api, $"{path} returned more than {maxBytes} bytes.");
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private static async Task EnsureAsync(HttpResponseMessage response, string path, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        string? code = null, detail = null;
        try
        {
            // A problem body ({code, detail or title, ...}); read it, bounded.
            var bytes = await ReadLimitedAsync(response, 64 * 1024, path, ct);
            using var problem = JsonDocument.Parse(bytes);
            if (problem.RootElement.ValueKind == JsonValueKind.Object)
            {
                code = problem.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()
                    : null;
                detail = problem.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString()
                    : problem.RootElement.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()
                    : null;
            }
        }
        catch (Exception ex) when (ex is JsonException or LauncherRefusalException or HttpRequestException)
        {
            // The body was not a problem document; the status is the message.
        }
        // Only 401 and 403 map to Auth; every other status, redirects included, is Api.
        var auth = response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden;
        // The query is dropped from the message: "files/x?sig=abc" shows as "files/x".
        var pathOnly = path.Split('?', 2)[0];
        throw new LauncherRefusalException(auth ? RefusalCode.Auth : RefusalCode.Api,
            $"{pathOnly}: {(int)response.StatusCode} {response.StatusCode}{(code is null ? "" : " " + code)}{(detail is null ? "" : ": " + detail)}");
    }
}
