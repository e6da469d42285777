/*
 * Defines the JSON replies to a host request: either connection details and a join ticket for the
 * created game, or a pending reply that holds only a retry delay in seconds.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>
/// Both join-code fields default to null.
/// </summary>
public sealed record HostGameResponse(
    [property: JsonPropertyName("game_id")] Guid GameId,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("join_ticket")] string JoinTicket,
    [property: JsonPropertyName("expires_at_utc")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("join_code")] string? JoinCode = null,
    [property: JsonPropertyName("join_code_expires_at_utc")] DateTimeOffset? JoinCodeExpiresAtUtc = null);

public sealed record HostGamePendingResponse(
    [property: JsonPropertyName("retry_after_seconds")] int RetryAfterSeconds);
