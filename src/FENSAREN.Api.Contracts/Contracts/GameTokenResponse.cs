/*
 * Immutable reply pairing a game access token with its expiry instant.
 */
namespace FENSAREN.Api.Contracts;

public sealed record GameTokenResponse(string AccessToken, DateTimeOffset ExpiresAtUtc);
