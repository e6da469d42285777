namespace FENSAREN.Bundle.Content;

/// <summary>The verdict of <see cref="ContentPolicy.Evaluate"/> on one path.</summary>
/// <param name="Allowed">Whether the path may ship.</param>
/// <param name="Code"><see cref="BundleErrorCode.NeverShip"/> or <see cref="BundleErrorCode.NotAllowed"/> for a refusal.</param>
/// <param name="Reason">Why the path is refused.</param>
/// <param name="Category">The never-ship category, for a never-ship refusal.</param>
public sealed record PolicyDecision(bool Allowed, BundleErrorCode? Code, string? Reason, NeverShipCategory? Category = null)
{
    /// <summary>The path may ship.</summary>
    public static PolicyDecision Allow { get; } = new(true, null, null);
}
