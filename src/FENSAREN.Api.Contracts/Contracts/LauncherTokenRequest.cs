/*
 * Immutable request carrying a code, its verifier and the redirect URI.
 */
namespace FENSAREN.Api.Contracts;

public sealed record LauncherTokenRequest(string Code, string CodeVerifier, string RedirectUri);
