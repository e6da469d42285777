/*
 * Immutable record pairing a ServerTimeUtc timestamp with a read-only list of schedule entries.
 */
namespace FENSAREN.Api.Contracts;

public sealed record LadderScheduleResponse(
    DateTimeOffset ServerTimeUtc,
    IReadOnlyList<LadderScheduleEntry> Ladders);
