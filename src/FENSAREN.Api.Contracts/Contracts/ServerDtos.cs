/*
 * Immutable records for the JSON messages of a server session: a registration reply with a session
 * id and timing values, a heartbeat listing hosted games and their players plus optional load
 * figures, a heartbeat reply carrying commands, and a report on one command's outcome.
 * JsonPropertyName fixes each snake_case wire name, so renaming a C# property leaves the JSON
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

public sealed record ServerRegisterResponse(
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("heartbeat_seconds")] int HeartbeatSeconds,
    [property: JsonPropertyName("ttl_seconds")] int TtlSeconds);

public sealed record ServerHeartbeatRequest(
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("games")] IReadOnlyList<ServerHeartbeatGame> Games,
    [property: JsonPropertyName("cpu")] double? Cpu,
    [property: JsonPropertyName("mem_mb")] int? MemMb,
    [property: JsonPropertyName("uptime_s")] long? UptimeS);

/// <summary>
/// NativeId defaults to null, so callers may omit it, and it must stay after the required
/// parameters.
/// </summary>
public sealed record ServerHeartbeatGame(
    [property: JsonPropertyName("game_id")] Guid GameId,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("players")] IReadOnlyList<ServerHeartbeatPlayer> Players,
    [property: JsonPropertyName("created_at_utc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("native_id")] int? NativeId = null);

public sealed record ServerHeartbeatPlayer(
    [property: JsonPropertyName("account_id")] Guid AccountId,
    [property: JsonPropertyName("character_id")] Guid CharacterId);

public sealed record ServerHeartbeatResponse(
    [property: JsonPropertyName("commands")] IReadOnlyList<ServerCommandDto> Commands);

/// <summary>
/// Args is a free-form JsonObject whose keys this type does not check against Kind.
/// </summary>
public sealed record ServerCommandDto(
    [property: JsonPropertyName("command_id")] Guid CommandId,
    [property: JsonPropertyName("kind")] ServerCommandKindDto Kind,
    [property: JsonPropertyName("args")] JsonObject Args);

/// <summary>
/// GameId, Error and NativeId are nullable, so one shape can report success or failure.
/// </summary>
public sealed record ServerCommandResultRequest(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("game_id")] Guid? GameId,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("native_id")] int? NativeId = null);
