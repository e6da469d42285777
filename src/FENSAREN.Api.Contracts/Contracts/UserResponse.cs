/*
 * Immutable user view with a Guid id, nullable account identifiers, a read-only role list and
 * creation time.
 */
namespace FENSAREN.Api.Contracts;

public sealed record UserResponse(
    Guid Id,
    string? Email,
    string? DisplayName,
    string? BattleTag,
    string? BattleNetId,
    string? SteamId,
    IReadOnlyList<string> Roles,
    DateTimeOffset CreatedAtUtc);
