/*
 * Immutable record for one ladder, holding its start and end timestamps, a read-only list of
 * allowed extensions, and an active bundle and required loader, either of which may be null.
 */
using FENSAREN.Api.Data.Entities;

namespace FENSAREN.Api.Contracts;

public sealed record LadderResponse(
    Guid Id,
    string Name,
    DateTimeOffset StartDateUtc,
    DateTimeOffset EndDateUtc,
    IReadOnlyList<LadderAllowedExtensionResponse> AllowedExtensions,
    LadderBundleResponse? ActiveBundle,
    LadderD2RLoaderResponse? RequiredD2RLoader);
