using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

/// <summary>Agent-reported control status.</summary>
public sealed record AgentControlStatus(
    [property: JsonPropertyName("state")]           string State,
    [property: JsonPropertyName("games")]           int    Games,
    [property: JsonPropertyName("players")]         int    Players,
    [property: JsonPropertyName("bundle_revision")] int?   BundleRevision,
    [property: JsonPropertyName("uptime_s")]        long   UptimeS);

/// <summary>Agent report request body.</summary>
public sealed record ServerAgentReportRequest(
    [property: JsonPropertyName("agent_id")]        string            AgentId,
    [property: JsonPropertyName("agent_version")]   string            AgentVersion,
    [property: JsonPropertyName("instance")]        int               Instance,
    [property: JsonPropertyName("process_state")]   AgentProcessState ProcessState,
    [property: JsonPropertyName("alert")]           AgentAlert?       Alert,
    [property: JsonPropertyName("pid")]             int?              Pid,
    [property: JsonPropertyName("restarts")]        int               Restarts,
    [property: JsonPropertyName("last_exit_code")]  int?              LastExitCode,
    [property: JsonPropertyName("status")]          AgentControlStatus Status,
    [property: JsonPropertyName("detail")]          string            Detail);
