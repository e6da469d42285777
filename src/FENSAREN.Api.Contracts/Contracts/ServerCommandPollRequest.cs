/*
 * Poll request record in which only WaitSeconds is optional, defaulting to null when omitted.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

public sealed record ServerCommandPollRequest(
    [property: JsonPropertyName("session_id")]
    Guid SessionId,

    [property: JsonPropertyName("wait_seconds")]
    int? WaitSeconds = null);
