namespace FENSAREN.Launcher.App;

/// <summary>What the host should do after the Options window closes.</summary>
internal enum OptionsAction
{
    /// <summary>
    /// None is zero, so it is this enum's default value.
    /// </summary>
    None,
    Verify,
    Repair,
    SignOut,
}
