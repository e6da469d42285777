namespace FENSAREN.Bundle.Content;

/// <summary>
/// Each refusal carries one of these, so suppression works per category.
/// </summary>
public enum NeverShipCategory
{
    Blizzard,
    ThirdParty,
    Executable,
    Secret,
    Save,
    Junk,
}

/// <summary>Why a path was refused, with the category a user might want to suppress on purpose.</summary>
public sealed record NeverShipHit(NeverShipCategory Category, string Reason);
