/*
 * Request body carrying a single join ticket under the JSON key "join_ticket".
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

public sealed record JoinCodeRenewRequest(
    [property: JsonPropertyName("join_ticket")] string JoinTicket);
