/*
 * Reply record carrying an Ok flag beside nullable detail fields, all serialized under snake_case
 * JSON keys.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>
/// Every parameter after Ok is nullable but has no default, so each must be passed explicitly, even
/// as null.
/// </summary>
public sealed record ServerJoinCodeResolveResponse(
    [property: JsonPropertyName("ok")]
    bool Ok,

    [property: JsonPropertyName("reason")]
    string? Reason,

    [property: JsonPropertyName("game_id")]
    Guid? GameId,

    [property: JsonPropertyName("account_id")]
    Guid? AccountId,

    [property: JsonPropertyName("character_name")]
    string? CharacterName,

    [property: JsonPropertyName("join_ticket_id")]
    Guid? JoinTicketId,

    [property: JsonPropertyName("expires_at_utc")]
    DateTimeOffset? ExpiresAtUtc);
