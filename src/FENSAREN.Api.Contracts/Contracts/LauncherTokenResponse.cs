/*
 * Immutable reply with access and refresh tokens, each expiry, and the user.
 */
namespace FENSAREN.Api.Contracts;

public sealed record LauncherTokenResponse(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshExpiresAtUtc,
    UserResponse User);
