/*
 * Defines two immutable records that System.Text.Json serializes under snake_case names, one for a
 * lobby game listing and one for a character's eligibility to play. The property: attribute target
 * puts each JsonPropertyName on the generated property, so the JSON uses those strings instead of
 * the C# names.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>
/// Parameters after LevelDiff have defaults, so a caller may set only the first nine fields when
/// constructing. LevelDiff itself must be passed, but it may be null.
/// </summary>
public sealed record LobbyGameResponse(
    [property: JsonPropertyName("game_id")] Guid GameId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("region_id")] string RegionId,
    [property: JsonPropertyName("server_id")] string ServerId,
    [property: JsonPropertyName("players")] int Players,
    [property: JsonPropertyName("max_players")] int MaxPlayers,
    [property: JsonPropertyName("difficulty")] LobbyDifficulty Difficulty,
    [property: JsonPropertyName("password_required")] bool PasswordRequired,
    [property: JsonPropertyName("level_diff")] int? LevelDiff,
    [property: JsonPropertyName("hardcore")] bool Hardcore = false,
    [property: JsonPropertyName("game_version")] int GameVersion = 0,
    [property: JsonPropertyName("full")] bool Full = false,
    [property: JsonPropertyName("joinable")] bool Joinable = false,
    [property: JsonPropertyName("has_password")] bool HasPassword = false,
    [property: JsonPropertyName("not_joinable_reason")] string? NotJoinableReason = null,
    [property: JsonPropertyName("hardcore_known")] bool HardcoreKnown = false);

/// <summary>
/// Every parameter must be supplied. Hardcore, Expansion, Progression and Reason are nullable, so
/// under default serializer options they are written as JSON null when unset.
/// </summary>
public sealed record LobbyCharacterEligibilityResponse(
    [property: JsonPropertyName("character_name")] string CharacterName,
    [property: JsonPropertyName("known")] bool Known,
    [property: JsonPropertyName("can_play")] bool CanPlay,
    [property: JsonPropertyName("max_difficulty")] LobbyDifficulty MaxDifficulty,
    [property: JsonPropertyName("hardcore")] bool? Hardcore,
    [property: JsonPropertyName("expansion")] bool? Expansion,
    [property: JsonPropertyName("progression")] int? Progression,
    [property: JsonPropertyName("reason")] string? Reason);
