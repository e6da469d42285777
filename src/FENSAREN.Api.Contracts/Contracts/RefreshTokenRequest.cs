/*
 * Immutable request whose only field is a refresh token string.
 */
namespace FENSAREN.Api.Contracts;

public sealed record RefreshTokenRequest(string RefreshToken);
