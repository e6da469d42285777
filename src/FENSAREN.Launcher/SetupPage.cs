namespace FENSAREN.Launcher.App;

/// <summary>The pages of the first-run install window.</summary>
internal enum SetupPage
{
    /// <summary>
    /// Welcome is zero, the default; values count up in declared order.
    /// </summary>
    Welcome,
    Folder,
    Runtime,
    Install,
    Done,
}
