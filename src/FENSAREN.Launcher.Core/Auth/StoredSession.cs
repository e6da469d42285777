namespace FENSAREN.Launcher.Auth;

/// <summary>A saved sign-in to one realm.</summary>
/// <param name="ApiBase">The realm's API address (absolute, ending in <c>/</c>) the tokens belong to.</param>
/// <param name="DisplayName">The signed-in name shown to the player.</param>
/// <param name="AccessToken">The launcher access token.</param>
/// <param name="AccessExpiresAtUtc">When the access token expires.</param>
/// <param name="RefreshToken">The refresh token (rotated on every refresh, revoked on sign-out).</param>
/// <param name="RefreshExpiresAtUtc">When the refresh token expires, and with it the sign-in.</param>
public sealed record StoredSession(
    string ApiBase,
    string DisplayName,
    string AccessToken,
    DateTimeOffset AccessExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshExpiresAtUtc);
