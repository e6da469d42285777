// Stand-in for the game's D2R.exe (Diablo II: Resurrected), used by the FENSAREN launcher's checks only:
// it carries the file version the stand-in realm's build gate names, prints what it is and exits.
using System.Diagnostics;
using System.Reflection;

namespace FENSAREN.Stubs.D2R;

internal static class Program
{
    private static int Main(string[] args)
    {
        var exe = Assembly.GetEntryAssembly()!.Location;
        var version = FileVersionInfo.GetVersionInfo(exe).FileVersion;
        Console.WriteLine($"D2R.exe stand-in for the FENSAREN launcher (file version {version}); not the game. Arguments: {string.Join(" ", args)}");
        return 0;
    }
}
