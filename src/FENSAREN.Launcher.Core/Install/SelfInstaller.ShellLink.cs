using System.Runtime.InteropServices;

namespace FENSAREN.Launcher.Install;

public static partial class SelfInstaller
{
    /// <summary>The shell's ShellLink object (CLSID_ShellLink), used through <see cref="IShellLinkW"/>
    /// and <c>IPersistFile</c>.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }
}
