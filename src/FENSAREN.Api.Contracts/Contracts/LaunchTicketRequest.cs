namespace FENSAREN.Api.Contracts;

/// <summary>Body of POST ladders/{id}/launch-ticket: the regions the game is sent to.</summary>
public sealed record LaunchTicketRequest(IReadOnlyList<string> RegionIds);
