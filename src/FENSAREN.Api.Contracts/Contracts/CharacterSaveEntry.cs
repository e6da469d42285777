/*
 * Immutable record with one character save's metadata, serialized by System.Text.Json under the
 * snake_case keys set on each property.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>
/// The order of the constructor parameters defines the record's shape, and the attributes fix the
/// wire names independently of the C# names.
/// </summary>
public sealed record CharacterSaveEntry(
    [property: JsonPropertyName("character_id")] Guid CharacterId,
    [property: JsonPropertyName("file_name")] string FileName,
    [property: JsonPropertyName("character_name")] string CharacterName,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("last_saved_at_utc")] DateTimeOffset LastSavedAtUtc);
