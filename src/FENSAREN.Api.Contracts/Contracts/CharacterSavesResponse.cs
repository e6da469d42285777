/*
 * Wraps a read-only list of character save entries under the JSON key "saves".
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

public sealed record CharacterSavesResponse(
    [property: JsonPropertyName("saves")] IReadOnlyList<CharacterSaveEntry> Saves);
