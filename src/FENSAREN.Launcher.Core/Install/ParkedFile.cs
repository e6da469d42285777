namespace FENSAREN.Launcher.Install;

/// <summary>A file the expander could not put where the folder contract wants it, recorded rather than failed on: <paramref name="From"/> is relative (forward slashes) to the launcher folder, the real file currently sits at <paramref name="To"/>, and <paramref name="Reason"/> is the plain-language sentence the welcome dialog shows.</summary>
public sealed record ParkedFile(string From, string To, string Reason);
