namespace FENSAREN.Launcher.Auth;

/// <summary>
/// Opens the authorize URL so a person can sign in and consent; the launcher's
/// loopback listener then waits for the redirect.
/// </summary>
public interface IAuthorizeUserAgent
{
    /// <summary>A human-readable description of this user agent.</summary>
    string Description { get; }

    /// <summary>Opens the authorize URL; the loopback listener waits for the redirect.</summary>
    Task OpenAsync(Uri authorizeUrl, CancellationToken ct);
}
