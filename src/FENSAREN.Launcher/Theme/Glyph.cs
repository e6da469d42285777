namespace FENSAREN.Launcher.App.Theme;

/// <summary>The small drawn icons of the window chrome.</summary>
internal enum Glyph
{
    /// <summary>
    /// No explicit values are given, so these run from 0 to 3 in declared order.
    /// </summary>
    Gear,
    Log,
    Minimize,
    Close,
}
