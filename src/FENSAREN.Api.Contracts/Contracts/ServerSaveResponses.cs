using System;
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>Response body for an accepted save, carrying the new version.</summary>
public sealed record ServerSaveAcceptedResponse(
    [property: JsonPropertyName("version")] int Version);

/// <summary>Response body for a rejected save, with the reason and the problems found.</summary>
public sealed record ServerSaveRejectedResponse(
    [property: JsonPropertyName("reason")]   string Reason,
    [property: JsonPropertyName("code")]     string Code,
    [property: JsonPropertyName("problems")] System.Collections.Generic.IReadOnlyList<ServerSaveProblem> Problems);

/// <summary>
/// One problem found in a rejected save, listed under "problems" in ServerSaveRejectedResponse,
/// with its own code, message and the path it concerns.
/// </summary>
public sealed record ServerSaveProblem(
    [property: JsonPropertyName("code")]    string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("path")]    string Path);
