using System.Globalization;

namespace FENSAREN.Api.Ladders;

/// <summary>
/// The client build gate: the D2R build a ladder runs on, as 2-4 dot-separated numbers (never '*'),
/// matched against the installed D2R.exe file version (3.4.95032 matches 3.4.95032.0).
/// </summary>
public static class D2RBuildGate
{
    public static bool IsValid(string gate)
        => Parts(gate) is { Length: >= 2 and <= 4 };

    /// <summary>True when the file version starts with the gate's numbers.</summary>
    public static bool Matches(string gate, string fileVersion)
    {
        var wanted = Parts(gate);
        var found = Parts(fileVersion);
        return wanted is { Length: >= 2 and <= 4 } && found is not null && found.Length >= wanted.Length
            && wanted.SequenceEqual(found.Take(wanted.Length));
    }

    private static int[]? Parts(string? text)
    {
        var parts = (text ?? "").Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0 || !parts[i].All(char.IsAsciiDigit)
                || !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return null;
            }
        }

        return numbers;
    }
}
