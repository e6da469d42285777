/*
 * Immutable reply record mapped to snake_case JSON keys; every property is a positional parameter
 * without a default, and only AccountId and CharacterId are nullable.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

public sealed record ServerAdmitResponse(
    [property: JsonPropertyName("allow")]
    bool Allow,

    [property: JsonPropertyName("account_id")]
    Guid? AccountId,

    [property: JsonPropertyName("character_id")]
    Guid? CharacterId,

    [property: JsonPropertyName("expected_sha256")]
    string ExpectedSha256,

    [property: JsonPropertyName("is_new_character")]
    bool IsNewCharacter,

    [property: JsonPropertyName("reason")]
    string Reason);
