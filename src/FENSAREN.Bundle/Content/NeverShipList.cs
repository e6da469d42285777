using System.Text.RegularExpressions;

namespace FENSAREN.Bundle.Content;

/// <summary>
/// Files the bundler refuses to ship, whatever the allow-list says.
///
/// <para>
/// Matching is case-insensitive: a source built on Windows otherwise ships an Agent.exe the moment
/// one letter is capitalised differently.
/// </para>
/// </summary>
public static partial class NeverShipList
{
    private static readonly HashSet<string> BlizzardNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // The launcher and game binaries.
        "D2R.exe", "D2R.pdb", "Diablo II Resurrected Launcher.exe", "Diablo II Resurrected.exe",
        "BlizzardError.exe", "BlizzardBrowser.exe", "Battle.net.exe", "Battle.net Launcher.exe",
        "Agent.exe",

        // Install metadata.
        ".build.info", ".build.db", ".product.db", ".patch.result", ".agent.db", "Launcher.db",
        "product.db",

        // Third-party DLLs from the official install folder.
        "bink2w64.dll", "amd_ags_x64.dll", "D3D12Core.dll", "d3d12SDKLayers.dll", "steam_api64.dll",
        "shmem",

        // Legacy game files.
        "D2RLaunch.exe", "Game.exe", "Diablo II.exe", "D2VidTst.exe",
        "Storm.dll", "Fog.dll", "BnClient.dll", "ijl11.dll", "SmackW32.dll", "binkw32.dll",
        "d2data.mpq", "d2exp.mpq", "d2char.mpq", "d2music.mpq", "d2sfx.mpq", "d2speech.mpq",
        "d2video.mpq", "d2xmusic.mpq", "d2xtalk.mpq", "d2xvideo.mpq", "patch_d2.mpq",
    };

    private static readonly HashSet<string> ThirdPartyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // D2RLoader is pinned by hash and not rehosted.
        "D2RLoader.exe", "D2RCore.dll", "D2RLoader.dll", "d2rloader.toml",
    };

    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // `.dll` is not here: only the d2rloader/plugins/ shape (IsPluginPath below) may carry one.
        ".exe", ".com", ".scr", ".msi", ".msp", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe",
        ".wsf", ".hta", ".sys", ".drv", ".cpl", ".ocx", ".lnk", ".reg", ".jar", ".appx", ".msix",
    };

    private static readonly HashSet<string> SecretExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pem", ".key", ".pfx", ".p12", ".jks", ".keystore", ".d2okey", ".dpapi", ".env", ".kdbx",
    };

    private static readonly HashSet<string> SecretNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "server.toml", "session.toml", ".env", "postgres.env", "id_rsa", "id_ed25519",
        "credentials.json",
    };

    private static readonly HashSet<string> SecretFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "fensaren-secrets", "reimagined-secrets", ".fensaren", ".ssh", "_dev",
    };

    /// <summary>Character saves and stashes - player progress, never content.</summary>
    private static readonly HashSet<string> SaveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".d2s", ".d2x", ".d2i", ".ctl", ".ctlo", ".sss", ".map",
    };

    private static readonly HashSet<string> JunkExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bak", ".orig", ".prev", ".tmp", ".temp", ".log", ".dmp", ".pdb", ".swp", ".rej", ".old",
        ".pyc", ".crdownload", ".part",
    };

    private static readonly HashSet<string> JunkNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Thumbs.db", "desktop.ini", ".DS_Store", "ehthumbs.db", ".gitignore", ".gitattributes",
    };

    private static readonly HashSet<string> JunkFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", ".hg", ".vs", ".vscode", ".idea", "__pycache__", "node_modules", "Crashdump",
        "_scratch", "_work", "$RECYCLE.BIN", "System Volume Information",
    };

    /// <summary>
    /// `data.000` through `data.999`: CASC storage shards, not mod content.
    /// </summary>
    [GeneratedRegex(@"^data\.[0-9]{3}\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CascDataFile();

    [GeneratedRegex(@"^[0-9a-f]{32}\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CascKeyFile();

    [GeneratedRegex(@"^\.ma[0-9]\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SaveSlotExtension(); // character save slots ma0..ma9

    [GeneratedRegex(@"\.(bak|orig|prev|old)([-_.~][^/]*)?\z|~\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BackupSuffix();

    /// <summary>
    /// The one shape a DLL may have: a `.dll` directly under `d2rloader/plugins/`.
    /// </summary>
    [GeneratedRegex(@"^d2rloader/plugins/[^/]+\.dll\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PluginPath();

    [GeneratedRegex(@"^d2rloader/patches/[^/]+\.json\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PatchPath();

    /// <summary>Why, at most, <paramref name="modRelativePath"/> is refused; <c>null</c> when it is not.</summary>
    public static NeverShipHit? Check(string modRelativePath)
    {
        ArgumentNullException.ThrowIfNull(modRelativePath);

        // Canonical '/' form.
        var segments = modRelativePath.Split('/');
        var leaf = segments[^1];
        var extension = Extension(leaf);

        foreach (var folder in segments.Take(segments.Length - 1))
        {
            if (SecretFolders.Contains(folder))
                return new(NeverShipCategory.Secret, $"the folder \"{folder}\" holds secrets");

            if (JunkFolders.Contains(folder))
                return new(NeverShipCategory.Junk, $"the folder \"{folder}\" is not mod content");
        }

        if (BlizzardNames.Contains(leaf))
            return new(NeverShipCategory.Blizzard, $"\"{leaf}\" is a Blizzard game file");

        if (CascDataFile().IsMatch(leaf) || extension is ".idx" or ".index" || CascKeyFile().IsMatch(leaf))
            return new(NeverShipCategory.Blizzard, $"\"{leaf}\" is Blizzard CASC storage");

        if (string.Equals(extension, ".mpq", StringComparison.OrdinalIgnoreCase))
            return new(NeverShipCategory.Blizzard, $"\"{leaf}\" is an MPQ archive file");

        if (ThirdPartyNames.Contains(leaf))
            return new(NeverShipCategory.ThirdParty, $"\"{leaf}\" belongs to D2RLoader, which is pinned by hash and not rehosted");

        if (ExecutableExtensions.Contains(extension))
            return new(NeverShipCategory.Executable, $"\"{leaf}\" is a program or script");

        if (string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase) && !IsPluginPath(modRelativePath))
            return new(NeverShipCategory.Executable, $"\"{leaf}\" is a DLL outside d2rloader/plugins/");

        if (SecretNames.Contains(leaf) || SecretExtensions.Contains(extension) ||
            leaf.Contains("secret", StringComparison.OrdinalIgnoreCase))
        {
            return new(NeverShipCategory.Secret, $"\"{leaf}\" looks like a key or secret");
        }

        if (SaveExtensions.Contains(extension) || SaveSlotExtension().IsMatch(extension))
            return new(NeverShipCategory.Save, $"\"{leaf}\" is a character save or stash");

        if (JunkExtensions.Contains(extension) || JunkNames.Contains(leaf) ||
            leaf.StartsWith("~$", StringComparison.Ordinal) || BackupSuffix().IsMatch(leaf) ||
            segments.Length >= 2 && string.Equals(segments[0], "d2rloader", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(segments[1], "logs", StringComparison.OrdinalIgnoreCase))
        {
            return new(NeverShipCategory.Junk, $"\"{leaf}\" is a backup, log or clutter file");
        }

        return null;
    }

    /// <summary>
    /// Whether a path is the one plugin shape the bundler ships: a DLL directly under
    /// <c>d2rloader/plugins/</c>.
    /// </summary>
    public static bool IsPluginPath(string modRelativePath) => PluginPath().IsMatch(modRelativePath);

    /// <summary>
    /// Whether a path is the one text-patch shape the bundler ships: a JSON file directly under
    /// <c>d2rloader/patches/</c>.
    /// </summary>
    public static bool IsPatchPath(string modRelativePath) => PatchPath().IsMatch(modRelativePath);

    /// <summary>The leaf's extension from its last dot, or empty when it has none.</summary>
    private static string Extension(string leaf)
    {
        var dot = leaf.LastIndexOf('.');
        return dot > 0 || leaf.StartsWith('.') ? leaf[dot..] : string.Empty;
    }
}
