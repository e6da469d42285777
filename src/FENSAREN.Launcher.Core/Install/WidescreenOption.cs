using FENSAREN.Api.Data.Entities;
using FENSAREN.Api.Contracts;
using FENSAREN.Bundle.Model;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// Read model and on/off rules for the optional widescreen patch (<c>fensaren-ultrawide.json</c>).
/// The widescreen/ultrawide fix is a beta hardcore-mod performance
/// option the player may switch off. The switch-off is device-local and sticky. It is stored in the
/// launcher state and never on the realm. The realm's approval check binds the required files and
/// ignores optional ones, so <c>IsRequired = false</c> IS the enforced no-widescreen mode.
///
/// <para>The switch-off is a full APPLY, not a bookkeeping flag. The file is excluded from the plan
/// through the <see cref="BundleInstaller.SwitchedOffPaths"/> exclusion set, so an Update/Re-download run
/// REMOVES it from the D2R install. The installed
/// per-file state and the bundle version are untouched. Re-enabling re-applies it, but only if the
/// realm still publishes it as optional. If the realm has made the patch required, the realm wins.</para>
/// </summary>
public static class WidescreenOption
{
    /// <summary>The patch file name the launcher recognises as the optional widescreen option.</summary>
    public const string PatchFileName = "fensaren-ultrawide.json";

    /// <summary>The patches-folder segment the patch file installs under.</summary>
    private const string PatchesFolder = "/d2rloader/patches/";

    /// <summary>
    /// The widescreen toggle's availability for a bundle manifest.
    /// </summary>
    /// <param name="manifest">
    /// The parsed launcher-bundle manifest. It is <c>null</c> while the bundle descriptor has not
    /// resolved, which reads as <see cref="WidescreenToggleState.NotInstalled"/>.
    /// </param>
    /// <param name="approvals">
    /// The Ladder's current <c>allowedExtensions</c> approval set when known,
    /// else <c>null</c>. An unknown set names nothing as required, so the bundle's own optional flag
    /// decides.
    /// </param>
    public static WidescreenToggleState State(
        BundleManifest? manifest, IReadOnlyList<LadderAllowedExtensionResponse>? approvals = null)
    {
        var files = manifest?.Files
            .Where(f => f.Kind == BundleFileKind.Patch && IsPatch(f.FileName, f.TargetPath))
            .Select(f => (f.IsRequired, f.Sha256))
            .ToList() ?? [];
        return Decide(files, approvals);
    }

    /// <summary>
    /// The widescreen toggle's availability from the serialized bundle-descriptor file. This is the
    /// launcher's own descriptor projection, persisted with the applied version, so the toggle
    /// renders with the same projection the install uses.
    /// </summary>
    public static WidescreenToggleState State(
        LadderBundleResponse? descriptor, IReadOnlyList<LadderAllowedExtensionResponse>? approvals = null)
    {
        var files = descriptor?.Files
            .Where(f => f.Kind == ExtensionKind.Patch && IsPatch(f.FileName, f.TargetPath))
            .Select(f => (f.IsRequired, f.Sha256))
            .ToList() ?? [];
        return Decide(files, approvals);
    }

    /// <summary>
    /// The excluded-file set passed to <see cref="BundleInstaller.SwitchedOffPaths"/>, so the deselected
    /// widescreen file is REMOVED from the D2R install at the next apply run.
    /// It is empty while the option is on and holds the single patch file while it is off.
    /// </summary>
    public static ISet<string> SwitchedOffFiles(bool widescreenFix)
        => widescreenFix
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase) { PatchFileName };

    /// <summary>
    /// One-line explanation under the toggle. A switch-off applies at the next
    /// Play. A required file says why it IS installed.
    /// </summary>
    public static string Describe(WidescreenToggleState state) => state switch
    {
        WidescreenToggleState.Available =>
            "Widescreen/ultrawide fix (Beta): your choice is applied at the next Play or Re-download files.",
        WidescreenToggleState.LockedRequiredByRealm =>
            "Widescreen/ultrawide fix (Beta): always on for now. The realm checks it when you join a "
            + "game, so turning it off needs a later FENSAREN update.",
        _ => "Widescreen/ultrawide fix: not part of the current FENSAREN bundle.",
    };

    /// <summary>
    /// <c>true</c> for the hardcore-mod widescreen patch: the extension file named
    /// <see cref="PatchFileName"/>, installed under the mod's <c>d2rloader/patches</c> folder.
    /// </summary>
    private static bool IsPatch(string fileName, string targetPath)
        => string.Equals(fileName, PatchFileName, StringComparison.OrdinalIgnoreCase)
            && targetPath.EndsWith(PatchesFolder + PatchFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The at-rest state rule. See <see cref="State(BundleManifest?,IReadOnlyList{LadderAllowedExtensionResponse}?)"/>.</summary>
    private static WidescreenToggleState Decide(
        List<(bool IsRequired, string Sha256)> files,
        IReadOnlyList<LadderAllowedExtensionResponse>? approvals)
    {
        if (files.Count == 0)
            return WidescreenToggleState.NotInstalled;

        // Available: the bundle ships no required copy of it, and the Ladder allowedExtensions
        // approval set does NOT name it REQUIRED. A null/unknown set names
        // nothing as required.
        var approvedRequired = approvals is not null && approvals.Any(a =>
            a.IsRequired && a.Kind == ExtensionKind.Patch
            && string.Equals(a.FileName, PatchFileName, StringComparison.OrdinalIgnoreCase));
        return !files.Any(f => f.IsRequired) && !approvedRequired
            ? WidescreenToggleState.Available
            : WidescreenToggleState.LockedRequiredByRealm;
    }
}
