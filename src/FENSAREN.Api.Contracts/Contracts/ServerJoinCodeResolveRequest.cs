/*
 * Request record pairing a session id with a join code, both required, under snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

public sealed record ServerJoinCodeResolveRequest(
    [property: JsonPropertyName("session_id")]
    Guid SessionId,

    [property: JsonPropertyName("join_code")]
    string JoinCode);
