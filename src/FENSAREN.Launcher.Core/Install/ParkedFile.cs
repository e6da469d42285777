namespace FENSAREN.Launcher.Install;

/// <summary>A file moved out of the mod folder rather than failed on: <paramref name="From"/> is relative (forward slashes) to the game folder, the real file currently sits at <paramref name="To"/>, and <paramref name="Reason"/> is the plain-language sentence the log shows.</summary>
public sealed record ParkedFile(string From, string To, string Reason);
