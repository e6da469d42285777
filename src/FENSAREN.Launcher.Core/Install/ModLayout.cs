using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FENSAREN.Bundle.Model;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// Where a signed bundle lands in the game folder. The manifest's targets live under
/// <c>mods/&lt;manifest mod name&gt;/</c>; the launcher installs them under
/// <c>mods/&lt;installed name&gt;/</c> (the name D2RLoader is started with), renaming the mod's own
/// <c>&lt;name&gt;.mpq</c> folder with it. The launcher owns both <c>modinfo.json</c> files: it writes
/// them with its own name and save path.
/// </summary>
public sealed class ModLayout
{
    private const string ModInfoFileName = "modinfo.json";

    private readonly string manifestModName;

    public ModLayout(string manifestModName, string installModName)
    {
        ArgumentException.ThrowIfNullOrEmpty(manifestModName);
        ArgumentException.ThrowIfNullOrEmpty(installModName);
        this.manifestModName = manifestModName;
        InstallModName = installModName;
        ModFolder = "mods/" + installModName;
        // Example: with installed name "fen", ModInfoPath is "mods/fen/fen.mpq/modinfo.json" and
        // OuterModInfoPath is "mods/fen/modinfo.json".
        ModInfoPath = ModFolder + "/" + installModName + ".mpq/" + ModInfoFileName;
        OuterModInfoPath = ModFolder + "/" + ModInfoFileName;
    }

    /// <summary>The mod folder name D2RLoader is started with (<c>-mod</c>).</summary>
    public string InstallModName { get; }

    /// <summary><c>mods/&lt;installed name&gt;</c>, relative to the game folder.</summary>
    public string ModFolder { get; }

    /// <summary>The mod's own <c>mods/&lt;name&gt;/&lt;name&gt;.mpq/modinfo.json</c>, which D2R reads.</summary>
    public string ModInfoPath { get; }

    /// <summary>The <c>mods/&lt;name&gt;/modinfo.json</c> next to the <c>.mpq</c> folder.</summary>
    public string OuterModInfoPath { get; }

    /// <summary>The plugin TOMLs the launcher writes inside the mod folder. None: the plugins'
    /// shared settings go to the game folder's <c>d2rloader/config/d2rloader.toml</c>.</summary>
    public IReadOnlyList<string> ManagedConfigPaths { get; } = [];

    /// <summary>The installed path of a signed file: its target with the manifest's mod name
    /// replaced by the installed one.</summary>
    public string InstallPath(BundleManifestFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        var inMod = SourceRelative(file.TargetPath);
        var signedMpq = manifestModName + ".mpq/";
        // Only files inside the signed "<manifest name>.mpq/" folder are moved into the renamed
        // .mpq folder. Example: manifest "Base", installed "fen", "mods/Base/base.mpq/data/x.txt"
        // becomes "mods/fen/fen.mpq/data/x.txt". Files outside that folder keep their relative
        // path.
        if (inMod.StartsWith(signedMpq, StringComparison.OrdinalIgnoreCase))
        {
            inMod = InstallModName + ".mpq/" + inMod[signedMpq.Length..];
        }

        return ModFolder + "/" + inMod;
    }

    /// <summary>Whether the launcher writes this installed file itself (modinfo, plugin TOMLs)
    /// instead of copying the signed bytes.</summary>
    public bool IsManaged(string installedPath)
        => IsModInfo(installedPath) || ManagedConfigPaths.Contains(installedPath, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the installed path is one of the two <c>modinfo.json</c> files.</summary>
    public bool IsModInfo(string installedPath)
        => string.Equals(installedPath, ModInfoPath, StringComparison.OrdinalIgnoreCase)
            || string.Equals(installedPath, OuterModInfoPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>The mod-relative path of a signed target (what the never-ship rules read).</summary>
    public string SourceRelative(string targetPath)
    {
        ArgumentNullException.ThrowIfNull(targetPath);
        var prefix = "mods/" + manifestModName + "/";
        // The prefix match is case-sensitive, unlike the .mpq match in InstallPath. A target that
        // is exactly the mod folder, with nothing after it, is refused because it names no file.
        if (!targetPath.StartsWith(prefix, StringComparison.Ordinal) || targetPath.Length == prefix.Length)
        {
            throw new LauncherRefusalException(RefusalCode.Bundle,
                $"The signed file {targetPath} is not inside {prefix}.");
        }

        return targetPath[prefix.Length..];
    }

    /// <summary>
    /// The launcher's modinfo.json: the signed one (when the bundle ships it) with <c>name</c> set to
    /// the installed name and <c>savepath</c> to <c>&lt;installed name&gt;/</c>, so characters are saved
    /// apart from other mods.
    /// </summary>
    public byte[] RewriteModInfo(byte[]? signedSource)
    {
        JsonObject info;
        try
        {
            // A null or empty signed file yields a modinfo that holds only name and savepath.
            info = signedSource is null || signedSource.Length == 0
                ? new JsonObject()
                : JsonNode.Parse(Encoding.UTF8.GetString(signedSource)) as JsonObject
                    ?? throw new LauncherRefusalException(RefusalCode.Bundle, "The signed modinfo.json is not a JSON object.");
        }
        catch (JsonException ex)
        {
            throw new LauncherRefusalException(RefusalCode.Bundle, "The signed modinfo.json is not valid JSON: " + ex.Message, ex);
        }

        // These two keys always override whatever the signed file sets. Every other key is kept as
        // signed.
        info["name"] = InstallModName;
        info["savepath"] = InstallModName + "/";
        return Encoding.UTF8.GetBytes(info.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
