namespace FENSAREN.Launcher.App.Theme;

/// <summary>How a themed button is drawn.</summary>
internal enum ButtonLook
{
    /// <summary>
    /// Normal is zero, so an unset look draws as Normal.
    /// </summary>
    Normal,
    Accent,
    Link,
}
