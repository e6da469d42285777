using FENSAREN.Api.Contracts;
using FENSAREN.Api.Data.Entities;
using FENSAREN.Bundle.Model;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// The install's extension handling: which optional files are switched off, the
/// ladder's extension policy over the mod's D2RLoader folders, and parking.
/// </summary>
public sealed partial class BundleInstaller
{
    /// <summary>
    /// The installed paths of the optional signed files the player switched off by name.
    /// A file that a required ladder approval covers by name and SHA-256 is never
    /// switched off.
    /// </summary>
    public static ISet<string> SwitchedOffPaths(
        BundleManifest manifest,
        ModLayout layout,
        ISet<string> switchedOffNames,
        IReadOnlyList<LadderAllowedExtensionResponse> approvals)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(switchedOffNames);
        ArgumentNullException.ThrowIfNull(approvals);

        // An optional file is switched off only if the player named it and no required approval
        // matches both its name and its SHA-256. The result is keyed case-insensitively by install
        // path.
        return manifest.Files
            .Where(f => !f.IsRequired
                && switchedOffNames.Contains(f.FileName)
                && !approvals.Any(a => a.IsRequired
                    && string.Equals(a.FileName, f.FileName, StringComparison.OrdinalIgnoreCase)
                    && Sha256Hex.Same(a.Sha256, f.Sha256)))
            .Select(layout.InstallPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies the ladder's extension policy to the plugin and patch folders of the mod.
    /// A signed extension without a matching approval, or a required approval that is not
    /// installed with its approved SHA-256, refuses the install. Unapproved extensions and
    /// optional ones the player has not selected are parked. Returns the outcome and the
    /// paths of the extensions that stay active.
    /// </summary>
    internal (ExtensionOutcome Outcome, List<string> ActivePaths) ApplyExtensionPolicy(
        ModLayout layout,
        IReadOnlyList<LadderAllowedExtensionResponse> approvals,
        ISet<Guid> selectedOptional,
        HashSet<string> signedPaths,
        string stamp,
        List<ParkedFile> parked)
    {
        // Only direct children with the folder's extension count: <mod>/d2rloader/plugins/a.dll is
        // found, while <mod>/d2rloader/plugins/x/a.dll and a name ending elsewhere than .dll are
        // ignored.
        var found = new List<(string Path, string Name, ExtensionKind Kind)>();
        (string Folder, string Extension, ExtensionKind Kind)[] extensionFolders =
            [("plugins", ".dll", ExtensionKind.Plugin), ("patches", ".json", ExtensionKind.Patch)];
        foreach ((string folder, string extension, ExtensionKind kind) in extensionFolders)
        {
            string root = layout.ModFolder + "/d2rloader/" + folder;
            found.AddRange(fs.ListFiles(root)
                .Where(p => p.Length > root.Length + 1
                    && !p[(root.Length + 1)..].Contains('/', StringComparison.Ordinal)
                    && p.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                .Select(p => (Path: p, Name: p[(root.Length + 1)..], Kind: kind)));
        }

        var matched = new Dictionary<string, LadderAllowedExtensionResponse>(StringComparer.OrdinalIgnoreCase);
        foreach ((string Path, string Name, ExtensionKind Kind) item in found)
        {
            // A file is hashed only when some approval of the same kind shares its name.
            List<LadderAllowedExtensionResponse> byName = approvals
                .Where(a => a.Kind == item.Kind && string.Equals(a.FileName, item.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (byName.Count == 0)
            {
                continue;
            }

            string sha = Sha256Hex.OfFile(fs.PathOf(item.Path));
            // Several approvals may share a name; the first one whose SHA-256 matches is used.
            LadderAllowedExtensionResponse? approval = byName.FirstOrDefault(a => Sha256Hex.Same(a.Sha256, sha));
            if (approval is not null)
            {
                matched[item.Path] = approval;
            }
        }

        // A signed file without a matching approval refuses the install, while an unsigned one is
        // parked further down.
        List<string> unapprovedSigned = found
            .Where(i => signedPaths.Contains(i.Path) && !matched.ContainsKey(i.Path))
            .Select(i => i.Name)
            .ToList();
        if (unapprovedSigned.Count > 0)
        {
            throw new LauncherRefusalException(RefusalCode.Policy,
                "The ladder policy has no approval for the signed extension(s): " + string.Join(", ", unapprovedSigned),
                null);
        }

        // A required approval counts as met only when a found file matched it by name, kind and
        // SHA-256.
        List<string> missingRequired = approvals
            .Where(a => a.IsRequired && matched.Values.All(m => m.Id != a.Id))
            .Select(a => a.Name + " (" + a.FileName + ")")
            .ToList();
        if (missingRequired.Count > 0)
        {
            throw new LauncherRefusalException(RefusalCode.Policy,
                "Required ladder extension(s) are not installed or do not match the approved SHA-256: " +
                string.Join(", ", missingRequired),
                null);
        }

        // Both refusal checks run before any file is parked, so a refused install leaves the
        // extension folders as they were.
        var active = new List<string>();
        var unapproved = new List<string>();
        var notSelected = new List<string>();
        var activePaths = new List<string>();
        foreach ((string Path, string Name, ExtensionKind Kind) item in found)
        {
            if (!matched.TryGetValue(item.Path, out LadderAllowedExtensionResponse? approval))
            {
                unapproved.Add(item.Name);
                Park(layout, item.Path, stamp, "extension not approved by the ladder", parked);
            }
            else if (!approval.IsRequired && !selectedOptional.Contains(approval.Id))
            {
                notSelected.Add(item.Name);
                Park(layout, item.Path, stamp, "optional extension not selected", parked);
            }
            else
            {
                active.Add(item.Name);
                activePaths.Add(item.Path);
            }
        }

        // The game folder's own d2rloader lists are only reported, never checked or parked.
        var gameFolderExtensions = new List<string>();
        foreach (string folder in new[] { "d2rloader/plugins", "d2rloader/patches" })
        {
            gameFolderExtensions.AddRange(fs.ListFiles(folder));
        }

        return (new ExtensionOutcome(active, unapproved, notSelected, gameFolderExtensions), activePaths);
    }

    /// <summary>
    /// Moves a file of the mod folder to <c>fensaren-parked/&lt;installed name&gt;/&lt;stamp&gt;/</c>
    /// under its path inside the mod folder and records why.
    /// </summary>
    private void Park(ModLayout layout, string path, string stamp, string reason, List<ParkedFile> parked)
    {
        // The path must lie inside the mod folder: mods/X/d2rloader/plugins/a.dll with ModFolder
        // mods/X becomes fensaren-parked/<installed name>/<stamp>/d2rloader/plugins/a.dll.
        string inMod = path[(layout.ModFolder.Length + 1)..];
        string target = "fensaren-parked/" + layout.InstallModName + "/" + stamp + "/" + inMod;
        fs.MoveFile(path, target);
        parked.Add(new ParkedFile(path, target, reason));
    }
}
