/*
 * Request body of four strings (name, password, launch ticket and character name), each under an
 * explicit snake_case JSON key.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

public sealed record JoinByNameRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("launch_ticket")] string LaunchTicket,
    [property: JsonPropertyName("character_name")] string CharacterName);
