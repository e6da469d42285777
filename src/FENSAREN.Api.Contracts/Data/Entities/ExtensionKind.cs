namespace FENSAREN.Api.Data.Entities;

/// <summary>Kind of a ladder-approved extension file.</summary>
public enum ExtensionKind
{
    /// <summary>A native plugin under d2rloader/plugins.</summary>
    Plugin,

    /// <summary>A text-patch JSON under d2rloader/patches.</summary>
    Patch,
}
