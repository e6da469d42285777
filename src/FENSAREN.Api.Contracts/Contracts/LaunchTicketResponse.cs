namespace FENSAREN.Api.Contracts;

/// <summary>The launch ticket and status session id the game reads from session.toml.</summary>
public sealed record LaunchTicketResponse(string LaunchTicket, string StatusSessionId, DateTimeOffset ExpiresAtUtc);
