/*
 * Carries a join code with its expiry, which System.Text.Json writes as an ISO 8601
 * DateTimeOffset.
 */
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Contracts;

public sealed record JoinCodeResponse(
    [property: JsonPropertyName("join_code")] string JoinCode,
    [property: JsonPropertyName("join_code_expires_at_utc")] DateTimeOffset JoinCodeExpiresAtUtc);
