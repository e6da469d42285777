/*
 * Packs a mod's source folder into a bundle folder: a manifest.json plus an object store that
 * holds each file under its SHA-256. Pack checks the request and the folders, then Scan walks the
 * source and gathers every path problem before it refuses. Each accepted file is copied into the
 * ObjectStore and hashed in the same pass. The stored copy is then inspected, and Describe turns
 * it into a manifest entry, using plugin metadata indexed by PluginsByFileName. The manifest is
 * checked, serialised, read back and checked again, and only then written, with a create-only open
 * so an existing file is never replaced.
 */
using System.Text.Json;
using FENSAREN.Bundle.Content;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Json;
using FENSAREN.Bundle.Model;
using FENSAREN.Bundle.Verification;

namespace FENSAREN.Bundle.Packing;

/// <summary>
/// Turns a source folder into a bundle folder: a manifest.json and an object store holding the
/// files by their SHA-256. An existing build is never overwritten.
/// </summary>
public static class BundlePacker
{
    /// <summary>Build the bundle described by <paramref name="request"/> and return what was written.</summary>
    public static PackResult Pack(PackRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var limits = request.Limits;
        ManifestRules.ValidateModName(request.ModName, BundleErrorCode.Usage);
        KeyIds.Validate(request.SigningKeyId, BundleErrorCode.Usage);
        ManifestRules.ValidateCompatibility(request.Compatibility, BundleErrorCode.Usage);
        // Empty Guids count as unset. A revision of 0 or below is a usage error, because revisions
        // start at 1.
        if (request.LadderId == Guid.Empty || request.BundleId == Guid.Empty || request.Revision < 1)
        {
            throw new BundleException(BundleErrorCode.Usage, "Ladder id and bundle id must be set and the revision must be 1 or more.");
        }

        var source = Path.GetFullPath(request.SourceDirectory);
        var output = Path.GetFullPath(request.OutputDirectory);
        // With no explicit object store, objects sit in output/objects. That is why the emptiness
        // check below allows that one entry.
        var objects = Path.GetFullPath(request.ObjectsDirectory ?? Path.Combine(output, "objects"));
        if (!Directory.Exists(source))
        {
            throw new BundleException(BundleErrorCode.SourceInvalid, $"The source folder {source} does not exist.");
        }
        // Both directions are checked. An output folder inside the source would get scanned as mod
        // content, and a source inside the output would be packed into its own build.
        PathGuards.EnsureSeparate(source, output, "output");
        PathGuards.EnsureSeparate(source, objects, "object store");
        PathGuards.EnsureNotProgramFiles(output);
        PathGuards.EnsureNotProgramFiles(objects);
        // The output folder may exist only if it is empty, or if its sole entry is the object
        // store. Paths are compared ignoring case, so a shared store kept at output/objects can be
        // reused across builds.
        if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any(e => !string.Equals(Path.GetFullPath(e), objects, StringComparison.OrdinalIgnoreCase)))
        {
            throw new BundleException(BundleErrorCode.OutputExists, $"{output} is not empty. A build is never overwritten; pick a new folder.");
        }

        // Scanning and metadata checks run before any folder is created. A bad source therefore
        // fails without leaving an output folder behind.
        var files = Scan(source, request.ModName, request.Policy, limits);
        var metadata = PluginsByFileName(request.Plugins, files);

        Directory.CreateDirectory(output);
        var store = new ObjectStore(objects);

        var entries = new List<BundleManifestFile>(files.Count);
        var fresh = 0;
        var reused = 0;
        long total = 0;
        var hits = new List<string>();
        foreach (var (full, relative) in files)
        {
            var target = "mods/" + request.ModName + "/" + relative;
            string sha;
            long size;
            bool added;
            // Each source file is read exactly once. ObjectStore.Add hashes the bytes while
            // copying them, and enforces the per-file size limit during that copy.
            using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan))
            {
                (sha, size, added) = store.Add(stream, limits.MaxFileBytes, target);
            }
            total += size;
            // The running total is checked after each file has been added to the store. Objects
            // stored before the limit trips stay in the store.
            if (total > limits.MaxTotalBytes)
            {
                throw new BundleException(BundleErrorCode.LimitExceeded, $"The mod is larger than {limits.MaxTotalBytes} bytes.");
            }
            if (added)
            {
                fresh++;
            }
            else
            {
                reused++;
            }

            // Inspection reads the stored object rather than the source file, so it sees exactly
            // the bytes that were hashed.
            using (var stream = store.OpenRead(sha))
            {
                var hit = ContentInspector.Inspect(relative, stream, size);
                if (hit is not null)
                {
                    // Hits are collected for every file instead of stopping at the first, so one
                    // failed pack reports them all.
                    hits.Add($"{relative}: never ships ({hit.Category}): {hit.Reason}");
                }
            }

            entries.Add(Describe(target, relative, sha, size, request, metadata));
        }

        // A never-ship hit stops the pack before the manifest is written.
        if (hits.Count > 0)
        {
            // Sorting makes the first reported hit, and the list order, the same on every run
            // regardless of scan order.
            hits.Sort(StringComparer.Ordinal);
            throw new BundleException(BundleErrorCode.NeverShip, $"{hits.Count} file(s) in the source may not ship: {hits[0]}", hits);
        }

        // Scan order comes from a stack and is not sorted. This ordinal sort gives the TargetPath
        // order the manifest requires.
        entries.Sort((a, b) => string.CompareOrdinal(a.TargetPath, b.TargetPath));
        // The plugin list is derived from the sorted entries, so it keeps the same order and the
        // same hashes and sizes.
        var plugins = entries
            .Where(f => f.Kind == BundleFileKind.Plugin)
            .Select(f => new BundlePlugin(f.PluginId, f.Name, f.FileName, f.TargetPath, f.SizeBytes, f.Sha256))
            .ToList();

        // Without a supplied time the current UTC time is used, truncated to whole seconds before
        // it enters the manifest.
        var manifest = new BundleManifest(2, "fensaren-bundle-manifest", request.BundleId, request.LadderId, request.Revision, JsonText.TruncateToSeconds(request.CreatedAtUtc ?? DateTimeOffset.UtcNow), request.SigningKeyId, request.ModName, request.Compatibility, entries, plugins);
        // The in-memory manifest is checked before serialising, and the parsed JSON is checked
        // again below.
        ManifestRules.Validate(manifest, request.Policy, limits);
        var json = ManifestJson.Write(manifest);
        // Read back what will be signed.
        ManifestRules.Validate(ManifestJson.Read(json, limits), request.Policy, limits);

        var manifestPath = Path.Combine(output, "manifest.json");
        // CreateNew throws if manifest.json already exists, which keeps a build from being
        // overwritten. Flush(true) pushes the bytes to disk before returning.
        using (var stream = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(json);
            stream.Flush(true);
        }
        // The returned hash is computed over the same byte array that was written, so it matches
        // the file on disk.
        return new PackResult(output, manifestPath, BundleSignature.Sha256Hex(json), manifest, objects, fresh, reused);
    }

    /// <summary>Collect and vet every file. Problems are gathered, never fixed.</summary>
    static List<(string Full, string Relative)> Scan(string source, string modName, ContentPolicy policy, BundleLimits limits)
    {
        var accepted = new List<(string, string)>();
        var invalid = new List<string>();
        var blocked = new List<string>();
        var neverShip = false;
        var caseSeen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Folders are walked with an explicit stack, one level per enumeration, so the order files
        // appear in is not sorted.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(source));
        while (pending.Count > 0)
        {
            // Nothing is skipped by attribute, so hidden and system files are vetted too.
            // Inaccessible entries throw instead of being silently left out.
            foreach (var entry in pending.Pop().EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false, MatchType = MatchType.Simple, ReturnSpecialDirectories = false }))
            {
                // Relative paths use forward slashes on every platform, matching target paths such
                // as mods/Name/sub/file.
                var relative = Path.GetRelativePath(source, entry.FullName).Replace(Path.DirectorySeparatorChar, '/');
                // Links are checked before the folder test so a linked folder is never pushed and
                // walked.
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    invalid.Add($"{relative}: is a link or junction; links are never followed");
                    continue;
                }
                if (entry is DirectoryInfo directory)
                {
                    pending.Push(directory);
                    continue;
                }

                var target = "mods/" + modName + "/" + relative;
                // Both the mod-relative path and the full target are checked. The target adds the
                // "mods/" + name + "/" prefix and can cross the length limit on its own.
                var problem = BundlePath.Problem(relative, limits.MaxPathLength) ?? BundlePath.Problem(target, limits.MaxPathLength);
                if (problem is not null)
                {
                    invalid.Add(BundlePath.Printable(relative) + ": " + problem);
                    continue;
                }
                // The key is the whole relative path, ignoring case. For example, "Data/a.txt"
                // after "data/A.txt" is refused, naming the first one seen.
                if (caseSeen.TryGetValue(relative, out var previous))
                {
                    invalid.Add($"{relative}: differs from {previous} only in letter case");
                    continue;
                }
                caseSeen[relative] = relative;

                var decision = policy.Evaluate(modName, relative);
                if (!decision.Allowed)
                {
                    // If any refusal is a never-ship decision, the whole batch is reported as
                    // NeverShip instead of NotAllowed.
                    neverShip |= decision.Code == BundleErrorCode.NeverShip;
                    blocked.Add($"{relative}: {decision.Reason}");
                    continue;
                }
                accepted.Add((entry.FullName, relative));
            }
        }

        // Path problems take precedence over policy refusals. Both are reported only after the
        // full walk.
        if (invalid.Count > 0)
        {
            throw new BundleException(BundleErrorCode.InvalidPath, $"{invalid.Count} path(s) in the source cannot ship: {invalid[0]}", invalid);
        }
        if (blocked.Count > 0)
        {
            blocked.Sort(StringComparer.Ordinal);
            throw new BundleException(neverShip ? BundleErrorCode.NeverShip : BundleErrorCode.NotAllowed, $"{blocked.Count} file(s) in the source may not ship: {blocked[0]}", blocked);
        }
        if (accepted.Count == 0)
        {
            throw new BundleException(BundleErrorCode.SourceInvalid, source + " holds no files.");
        }
        if (accepted.Count > limits.MaxFiles)
        {
            throw new BundleException(BundleErrorCode.LimitExceeded, $"The mod has {accepted.Count} files; the limit is {limits.MaxFiles}.");
        }
        return accepted;
    }

    /// <summary>Index the operator's plugin metadata by file name, refusing duplicates and surplus.</summary>
    static Dictionary<string, PluginMetadata> PluginsByFileName(IReadOnlyList<PluginMetadata> plugins, List<(string Full, string Relative)> files)
    {
        var byName = new Dictionary<string, PluginMetadata>(StringComparer.OrdinalIgnoreCase);
        // Plugin files are matched by file name alone, ignoring case and folder.
        var inputs = files.Where(f => NeverShipList.IsPluginPath(f.Relative)).Select(f => BundlePath.FileName(f.Relative)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var plugin in plugins)
        {
            // Names are compared ignoring case, so "A.dll" and "a.dll" count as a duplicate.
            if (!byName.TryAdd(plugin.FileName, plugin))
            {
                throw new BundleException(BundleErrorCode.Usage, "The plugins file lists " + plugin.FileName + " twice.");
            }
            if (!inputs.Contains(plugin.FileName))
            {
                throw new BundleException(BundleErrorCode.Usage, "The plugins file lists " + plugin.FileName + ", which is not in d2rloader/plugins/ of the source.");
            }
        }
        return byName;
    }

    /// <summary>
    /// Build the entry for one file. A file on a plugin path is a plugin entry, described by the
    /// operator's metadata when there is any; a file on a patch path is a patch entry; every
    /// other file carries no kind.
    /// </summary>
    static BundleManifestFile Describe(string target, string modRelative, string sha, long size, PackRequest request, Dictionary<string, PluginMetadata> metadata)
    {
        var name = BundlePath.FileName(target);
        if (NeverShipList.IsPluginPath(modRelative))
        {
            // meta stays null when the operator gave no metadata for this file, and the defaults
            // below apply.
            metadata.TryGetValue(name, out var meta);
            // Example: "MyPlugin.dll" gives the id and name "myplugin".
            var fallback = Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
            // Without metadata, a plugin takes the required mod version as its version and is
            // marked required.
            return new BundleManifestFile("payload/" + target, target, name, size, sha, meta?.PluginReleaseId ?? Guid.Empty, meta?.PluginId ?? fallback, meta?.Name ?? fallback, meta?.Version ?? request.Compatibility.RequiredModVersion, BundleFileKind.Plugin, meta?.IsRequired ?? true);
        }
        if (NeverShipList.IsPatchPath(modRelative))
        {
            return new BundleManifestFile("payload/" + target, target, name, size, sha, Guid.Empty, string.Empty, Path.GetFileNameWithoutExtension(name), request.Compatibility.RequiredModVersion, BundleFileKind.Patch, true);
        }
        return new BundleManifestFile("payload/" + target, target, name, size, sha, Guid.Empty, string.Empty, string.Empty, string.Empty, null, true);
    }
}

/// <summary>Containment checks shared by the packer.</summary>
static class PathGuards
{
    /// <summary>Refuse when one folder holds the other, matched on whole components.</summary>
    public static void EnsureSeparate(string source, string other, string what)
    {
        // Checking both directions refuses nesting either way. Identical folders also count as
        // contained.
        if (IsUnder(other, source) || IsUnder(source, other))
        {
            throw new BundleException(BundleErrorCode.Usage, $"The {what} folder {other} and the source {source} must not contain each other.");
        }
    }

    /// <summary>Refuse to write builds under Program Files or Program Files (x86).</summary>
    public static void EnsureNotProgramFiles(string path)
    {
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var protectedRoot = Environment.GetFolderPath(special);
            // GetFolderPath returns an empty string when the folder does not exist on the
            // platform, and such a root is skipped.
            if (protectedRoot.Length > 0 && IsUnder(path, protectedRoot))
            {
                throw new BundleException(BundleErrorCode.Usage, path + " is under " + protectedRoot + "; bundles are never written there.");
            }
        }
    }

    /// <summary>True when <paramref name="path"/> is the folder itself or inside it, on whole components.</summary>
    public static bool IsUnder(string path, string root)
    {
        // A trailing separator is appended so the match ends on a whole component. "C:\mods2\"
        // does not start with "C:\mods\", while "C:\mods\" matches itself.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
        var withRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return folder.StartsWith(withRoot, StringComparison.OrdinalIgnoreCase);
    }
}
