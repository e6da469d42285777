using System.Diagnostics.CodeAnalysis;

namespace FENSAREN.Launcher;

/// <summary>Reads version text the launcher meets: file versions and semver cores.</summary>
public static class VersionText
{
    /// <summary>
    /// The leading <c>major.minor[.build[.revision]]</c> of <paramref name="text"/> (whatever
    /// follows, such as <c>-beta</c> or <c> (Game)</c>, is ignored); false when there is none.
    /// </summary>
    public static bool TryParseCore(string? text, [NotNullWhen(true)] out Version? version)
    {
        version = null;
        if (text is null)
        {
            return false;
        }

        var trimmed = text.Trim();
        var end = 0;
        // Takes only the leading digits and dots. "1.2.3-beta" gives "1.2.3", and "v1.2" gives
        // nothing.
        while (end < trimmed.Length && (trimmed[end] is >= '0' and <= '9' || trimmed[end] == '.'))
        {
            end++;
        }

        // A trailing dot is dropped: "1.2." reads as 1.2.
        var core = trimmed[..end].TrimEnd('.');
        var parts = core.Split('.');
        // A single number such as "7" fails. So does "1..2", which has an empty part.
        if (parts.Length is < 2 or > 4 || parts.Any(p => p.Length == 0))
        {
            return false;
        }

        return System.Version.TryParse(core, out version);
    }
}
