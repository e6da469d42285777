/*
 * Immutable request record whose positional properties serialize under snake_case JSON keys,
 * carrying session, game, ticket, peer address and character identity fields.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>
/// Only JoinTicketId and JoinCode have null defaults, so callers and incoming JSON may leave them
/// out.
/// </summary>
public sealed record ServerAdmitRequest(
    [property: JsonPropertyName("session_id")]
    Guid SessionId,

    [property: JsonPropertyName("game_id")]
    Guid GameId,

    [property: JsonPropertyName("join_ticket")]
    string JoinTicket,

    [property: JsonPropertyName("peer_ip")]
    string PeerIp,

    [property: JsonPropertyName("character_name")]
    string CharacterName,

    [property: JsonPropertyName("character_sha256")]
    string CharacterSha256,

    [property: JsonPropertyName("join_ticket_id")]
    Guid? JoinTicketId = null,

    [property: JsonPropertyName("join_code")]
    string? JoinCode = null);
