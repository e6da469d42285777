/*
 * Defines the JSON body for hosting a game. Each positional parameter maps to a snake_case field
 * through an attribute placed on the generated property.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>
/// Nullable members may be left null. Hardcore is the only parameter with a default, so callers may
/// omit it.
/// </summary>
public sealed record HostGameRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("password")] string? Password,
    [property: JsonPropertyName("difficulty")] LobbyDifficulty Difficulty,
    [property: JsonPropertyName("max_players")] int? MaxPlayers,
    [property: JsonPropertyName("level_diff")] int? LevelDiff,
    [property: JsonPropertyName("region_ids")] IReadOnlyList<string>? RegionIds,
    [property: JsonPropertyName("server_id")] string ServerId,
    [property: JsonPropertyName("launch_ticket")] string LaunchTicket,
    [property: JsonPropertyName("character_name")] string CharacterName,
    [property: JsonPropertyName("hardcore")] bool? Hardcore = null);
