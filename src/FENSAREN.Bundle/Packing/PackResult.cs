/*
 * Records a pack run's outcome: output and manifest locations, the manifest with its SHA-256
 * string, and new versus reused object counts.
 */
using FENSAREN.Bundle.Model;

namespace FENSAREN.Bundle.Packing;

public sealed record PackResult(
    string OutputDirectory,
    string ManifestPath,
    string ManifestSha256,
    BundleManifest Manifest,
    string ObjectsDirectory,
    int NewObjects,
    int ReusedObjects);
