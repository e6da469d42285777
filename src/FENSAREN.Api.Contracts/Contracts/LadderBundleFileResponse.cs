using FENSAREN.Api.Data.Entities;

namespace FENSAREN.Api.Contracts;

/// <summary>One file of the active bundle; <c>Kind</c> is set for plugins and patches.</summary>
public sealed record LadderBundleFileResponse(
    string TargetPath,
    string FileName,
    long SizeBytes,
    string Sha256,
    ExtensionKind? Kind,
    bool IsRequired);
