/*
 * Registration body describing a server: its identity, region, public address and game port, file
 * and loader versions, core hash, bundle id and revision, environment fingerprint, game capacity
 * and agent version.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>
/// Keys are mapped explicitly, so renaming a parameter leaves the JSON unchanged; D2rCoreSha256 is
/// written as "d2rcore_sha256" with no separator.
/// </summary>
public sealed record ServerRegisterRequest(
    [property: JsonPropertyName("server_id")] string ServerId,
    [property: JsonPropertyName("region_id")] string RegionId,
    [property: JsonPropertyName("public_address")] string PublicAddress,
    [property: JsonPropertyName("game_port")] int GamePort,
    [property: JsonPropertyName("d2r_file_version")] string D2rFileVersion,
    [property: JsonPropertyName("loader_version")] string LoaderVersion,
    [property: JsonPropertyName("d2rcore_sha256")] string D2rCoreSha256,
    [property: JsonPropertyName("bundle_id")] Guid BundleId,
    [property: JsonPropertyName("bundle_revision")] int BundleRevision,
    [property: JsonPropertyName("environment_fingerprint")] string EnvironmentFingerprint,
    [property: JsonPropertyName("max_games")] int MaxGames,
    [property: JsonPropertyName("agent_version")] string AgentVersion);
