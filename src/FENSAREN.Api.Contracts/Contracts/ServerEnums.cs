namespace FENSAREN.Api.Contracts;

/// <summary>What a game server is told to do in a heartbeat answer.</summary>
public enum ServerCommandKindDto
{
    CreateGame,
    CloseGame,
}

/// <summary>Game difficulty.</summary>
public enum LobbyDifficulty
{
    Normal,
    Nightmare,
    Hell,
}

/// <summary>The game server process as its agent sees it.</summary>
public enum AgentProcessState
{
    Stopped,
    Starting,
    Running,
}

/// <summary>A problem the agent reports.</summary>
public enum AgentAlert
{
    RestartLoop,
    Unresponsive,
}
