using System.ComponentModel;
using System.Diagnostics;
using FENSAREN.Launcher.Install;

namespace FENSAREN.Launcher.App;

/// <summary>The admin banner's restart: this launcher started again through UAC ("runas"), carrying the game folder.</summary>
internal static class Elevation
{
    /// <summary>ERROR_CANCELLED: the person answered No to the UAC prompt.</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>Starts this launcher as administrator with <c>--root</c> <paramref name="root"/> (when known). False
    /// when Windows asked and the answer was No; the caller closes this window on true.</summary>
    public static bool RestartAsAdministrator(string? root)
    {
        // Without a known root, the launcher restarts with no arguments.
        ProcessStartInfo info = FolderAccess.RestartAsAdministratorStartInfo(arguments: root == null ? [] : ["--root", root]);
        try
        {
            // Disposing only releases this process's handle. The started launcher keeps running.
            using (Process.Start(info))
            {
            }
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // Any other start failure propagates to the caller.
            return false;
        }
    }
}
