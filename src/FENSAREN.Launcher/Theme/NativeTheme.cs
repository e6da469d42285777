using System.Runtime.InteropServices;

namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// The dark native chrome (scroll bars) of controls that keep their own window parts: the text boxes
/// and the log. A Windows call (uxtheme); a runtime without it (Mono) leaves the control as it is.
/// </summary>
internal static class NativeTheme
{
    /// <summary>Gives <paramref name="control"/> the dark theme now, or as soon as its handle exists.</summary>
    public static void UseDarkTheme(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        if (control.IsHandleCreated)
            Apply(control);
        else
            control.HandleCreated += (_, _) => Apply(control);
    }

    private static void Apply(Control control)
    {
        try
        {
            _ = SetWindowTheme(control.Handle, "DarkMode_Explorer", null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No uxtheme here: the control keeps the default chrome.
        }
    }

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr window, string subAppName, string? subIdList);
}
