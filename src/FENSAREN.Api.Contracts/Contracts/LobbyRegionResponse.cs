namespace FENSAREN.Api.Contracts;

/// <summary>A server region of a ladder; <c>Available</c> while a server is online there.</summary>
public sealed record LobbyRegionResponse(string Id, string Name, bool Available);
