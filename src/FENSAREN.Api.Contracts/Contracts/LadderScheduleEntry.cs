/*
 * Immutable record for one schedule row, carrying ladder identity, start and end timestamps,
 * policy version, and live and preview flags.
 */
namespace FENSAREN.Api.Contracts;

public sealed record LadderScheduleEntry(
    Guid Id,
    string Name,
    DateTimeOffset StartDateUtc,
    DateTimeOffset EndDateUtc,
    string PolicyVersion,
    bool IsLive,
    bool IsPreview);
