using System;
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>Server unregister request body.</summary>
public sealed record ServerUnregisterRequest(
    [property: JsonPropertyName("session_id")] Guid   SessionId,
    [property: JsonPropertyName("reason")]     string Reason);
