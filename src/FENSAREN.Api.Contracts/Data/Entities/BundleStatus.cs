namespace FENSAREN.Api.Data.Entities;

/// <summary>Publication state of a bundle; the launcher installs only a published one.</summary>
public enum BundleStatus
{
    Draft,
    Published,
}
