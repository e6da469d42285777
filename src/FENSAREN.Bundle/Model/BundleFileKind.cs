namespace FENSAREN.Bundle.Model;

/// <summary>Which live D2RLoader resource a bundled file becomes when applied.</summary>
public enum BundleFileKind
{
    /// <summary>A native plugin, applied to <c>d2rloader/plugins/{name}.dll</c>.</summary>
    Plugin,

    /// <summary>Live text-patch JSON, applied to <c>d2rloader/patches/{name}.json</c>.</summary>
    Patch,
}
