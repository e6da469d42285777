/*
 * Immutable positional record describing one allowed extension file: its name, file name, SHA-256
 * string, kind, required flag, size (null when absent) and download path.
 */
using FENSAREN.Api.Data.Entities;

namespace FENSAREN.Api.Contracts;

public sealed record LadderAllowedExtensionResponse(
    Guid Id,
    string Name,
    string FileName,
    string Sha256,
    ExtensionKind Kind,
    bool IsRequired,
    long? SizeBytes,
    string DownloadPath);
