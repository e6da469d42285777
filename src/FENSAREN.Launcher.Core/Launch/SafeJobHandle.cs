using Microsoft.Win32.SafeHandles;

namespace FENSAREN.Launcher.Launch;

/// <summary>Owning Job Object handle (CloseHandle). Created by
/// <see cref="LiveGameStarter"/> for the game process.</summary>
internal sealed class SafeJobHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeJobHandle() : base(ownsHandle: true) { }

    /// <summary>
    /// The runtime calls this once, and only for handles other than zero or -1.
    /// </summary>
    protected override bool ReleaseHandle() => GameNative.CloseHandle(handle);
}
