/*
 * Converts bundle manifests, compatibility blocks and bundle descriptors between model records and
 * UTF-8 JSON bytes. Each writer streams properties in a fixed order through a Utf8JsonWriter into
 * a MemoryStream and returns the buffered bytes. Each reader parses with StrictJsonObject, reads
 * each expected property by name, and then calls EnsureNoUnknown so that any leftover property
 * makes the read fail. The manifest and the standalone compatibility file share WriteCompatibility
 * and ReadCompatibility, so both use one shape. PeekSigningKeyId is a narrow read that pulls out
 * the key id only, ahead of full validation.
 */
using System.Text.Json;
using FENSAREN.Bundle.Model;

namespace FENSAREN.Bundle.Json;

/// <summary>JSON read and write for <c>manifest.json</c> (v2) and <c>bundle.json</c>.
///
/// Reading is strict — no property is silently ignored, every required property must appear, a property
/// may not repeat, and a null only where the value is genuinely nullable. The bytes the bundle is signed
/// and hashed over are always the bytes on disk.</summary>
public static class ManifestJson
{
    /// <summary>
    /// Property order is the order of these calls, so moving a call changes the output bytes, and
    /// with them any hash or signature taken over those bytes.
    /// </summary>
    public static byte[] Write(BundleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        using var stream = new MemoryStream();
        // The writer sits in its own using block so that disposing it flushes its buffer into the
        // stream before stream.ToArray runs; reading the stream inside the block could return
        // incomplete JSON.
        using (var w = new Utf8JsonWriter(stream, JsonText.WriterOptions))
        {
            w.WriteStartObject();
            w.WriteNumber("schemaVersion", manifest.SchemaVersion);
            w.WriteString("format", manifest.Format);
            // Format "D" gives the 36-character hyphenated form, which is the text Read hands to
            // root.Guid when the manifest comes back.
            w.WriteString("bundleId",  manifest.BundleId.ToString("D"));
            w.WriteString("ladderId",  manifest.LadderId.ToString("D"));
            w.WriteNumber("revision", manifest.Revision);
            w.WriteString("createdAtUtc", JsonText.FormatUtc(manifest.CreatedAtUtc));
            w.WriteString("signingKeyId", manifest.SigningKeyId);
            w.WriteString("modName", manifest.ModName);

            w.WritePropertyName("compatibility");
            WriteCompatibility(w, manifest.Compatibility);

            w.WriteStartArray("files");
            foreach (var file in manifest.Files)
            {
                w.WriteStartObject();
                w.WriteString("archivePath", file.ArchivePath);
                w.WriteString("targetPath",  file.TargetPath);
                w.WriteString("fileName",    file.FileName);
                w.WriteNumber("sizeBytes",   file.SizeBytes);
                w.WriteString("sha256",      file.Sha256);
                w.WriteString("pluginReleaseId", file.PluginReleaseId.ToString("D"));
                w.WriteString("pluginId",    file.PluginId);
                w.WriteString("name",        file.Name);
                w.WriteString("version",     file.Version);
                // A missing Kind is written as an explicit JSON null instead of leaving the
                // property out. The reader gets it through NullableString and maps null back to no
                // kind.
                if (file.Kind is { } kind) w.WriteString("kind", KindName(kind)); else w.WriteNull("kind");
                w.WriteBoolean("isRequired", file.IsRequired);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("plugins");
            foreach (var plugin in manifest.Plugins)
            {
                w.WriteStartObject();
                w.WriteString("pluginId",   plugin.PluginId);
                w.WriteString("name",       plugin.Name);
                w.WriteString("fileName",   plugin.FileName);
                w.WriteString("targetPath", plugin.TargetPath);
                w.WriteNumber("sizeBytes",  plugin.SizeBytes);
                w.WriteString("sha256",     plugin.Sha256);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// When limits is null, BundleLimits.Default applies. Parse failures and field failures are
    /// both reported as ManifestInvalid, and each nested object gets its own path label for error
    /// text.
    /// </summary>
    public static BundleManifest Read(ReadOnlyMemory<byte> utf8,
                                      BundleLimits? limits = null)
    {
        limits ??= BundleLimits.Default;
        using var doc = StrictJsonObject.Parse(utf8, "manifest.json", BundleErrorCode.ManifestInvalid);
        var root = new StrictJsonObject(doc.RootElement, "manifest", BundleErrorCode.ManifestInvalid);

        var schemaVersion = root.Int32("schemaVersion");
        // The version is checked before any other field is read, so a manifest with another
        // version reports the version mismatch rather than whichever field changed shape.
        if (schemaVersion != 2)
            throw root.Fail($"manifest.schemaVersion is {schemaVersion}; only 2 is supported.");

        var format        = root.String("format");
        var bundleId      = root.Guid("bundleId");
        var ladderId      = root.Guid("ladderId");
        var revision      = root.Int32("revision");
        var createdAtUtc  = root.Utc("createdAtUtc");
        var signingKeyId  = root.String("signingKeyId");
        var modName       = root.String("modName");
        var compatibility = ReadCompatibility(root.Object("compatibility"));

        var files = new List<BundleManifestFile>();
        // The MaxFiles limit caps the length of the files array. The plugins array below uses the
        // same MaxFiles cap.
        foreach (var element in root.Array("files", limits.MaxFiles))
        {
            // The label is taken before Add, so files.Count is the index of the current element;
            // the third entry is labelled manifest.files[2].
            var f = new StrictJsonObject(element, $"manifest.files[{files.Count}]", BundleErrorCode.ManifestInvalid);
            // A null kind becomes a null Kind. Any other text goes through ParseKind, which
            // matches case exactly, so "plugin" fails.
            var kindText = f.NullableString("kind");
            files.Add(new BundleManifestFile(
                ArchivePath:     f.String("archivePath"),
                TargetPath:      f.String("targetPath"),
                FileName:        f.String("fileName"),
                SizeBytes:       f.Int64("sizeBytes"),
                Sha256:          f.String("sha256"),
                PluginReleaseId: f.Guid("pluginReleaseId"),
                PluginId:        f.String("pluginId"),
                Name:            f.String("name"),
                Version:         f.String("version"),
                Kind:            kindText is null ? null : ParseKind(kindText, f),
                IsRequired:      f.Bool("isRequired")));
            // Runs after every expected property of the entry has been read, so any extra property
            // on a file entry fails the whole read.
            f.EnsureNoUnknown();
        }

        var plugins = new List<BundlePlugin>();
        foreach (var element in root.Array("plugins", limits.MaxFiles))
        {
            var p = new StrictJsonObject(element, $"manifest.plugins[{plugins.Count}]", BundleErrorCode.ManifestInvalid);
            plugins.Add(new BundlePlugin(
                PluginId:   p.String("pluginId"),
                Name:       p.String("name"),
                FileName:   p.String("fileName"),
                TargetPath: p.String("targetPath"),
                SizeBytes:  p.Int64("sizeBytes"),
                Sha256:     p.String("sha256")));
            p.EnsureNoUnknown();
        }
        // The root check comes last, after both arrays have been read.
        root.EnsureNoUnknown();

        return new BundleManifest(schemaVersion, format, bundleId, ladderId, revision,
                                  createdAtUtc, signingKeyId, modName, compatibility, files, plugins);
    }

    /// <summary>The minimal look-ahead verification needs: the <c>signingKeyId</c> of the embedded manifest,
    /// so the right key can be fetched before anything is verified. It deliberately
    /// does <b>not</b> validate the manifest.
    /// Trusting this value is safe only because nothing uses it without immediately fetching the key it names
    /// and then verifying the whole bundle against that key.</summary>
    public static string PeekSigningKeyId(ReadOnlyMemory<byte> utf8)
    {
        // The root is not wrapped in StrictJsonObject, so no other property is required or checked
        // here. The loop counts every property named signingKeyId rather than stopping at the
        // first, so a repeated key is caught.
        using var doc = StrictJsonObject.Parse(utf8, "manifest.json", BundleErrorCode.ManifestInvalid);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new BundleException(BundleErrorCode.ManifestInvalid, "manifest.json must be a JSON object.");
        string? keyId = null;
        var seen = 0;
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            if (!property.NameEquals("signingKeyId")) continue;
            seen++;
            // A value that is not a string sets keyId to null, which fails the check below. Two
            // string occurrences also fail, because seen is then 2.
            keyId = property.Value.ValueKind == JsonValueKind.String
                ? StrictJsonObject.TryGetText(property.Value)
                : null;
        }
        if (seen != 1 || keyId is null)
            throw new BundleException(BundleErrorCode.ManifestInvalid, "manifest.signingKeyId must appear exactly once, as a string.");
        return keyId;
    }

    /// <summary>
    /// Throws for any enum value other than Plugin and Patch. Write calls this, so writing a
    /// manifest whose file has another kind value throws partway through the write.
    /// </summary>
    public static string KindName(BundleFileKind kind) => kind switch
    {
        BundleFileKind.Plugin => "Plugin",
        BundleFileKind.Patch  => "Patch",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// owner supplies the path label and error code for the failure, so a bad kind in the third
    /// file reports against manifest.files[2].
    /// </summary>
    private static BundleFileKind ParseKind(string text, StrictJsonObject owner) => text switch
    {
        "Plugin" => BundleFileKind.Plugin,
        "Patch"  => BundleFileKind.Patch,
        _        => throw owner.Fail($"kind \"{text}\" is not Plugin, Patch or null."),
    };

    // --------------------------------------------------------------------
    // Compatibility block - the same shape in manifest.json and in a supplied
    // compatibility file.
    // --------------------------------------------------------------------

    internal static void WriteCompatibility(Utf8JsonWriter w, BundleCompatibility c)
    {
        // Writes one bare object with six string properties. The caller chooses where it goes:
        // after the compatibility property name in Write, or as the whole document in
        // WriteCompatibilityFile.
        w.WriteStartObject();
        w.WriteString("minimumLauncherVersion",   c.MinimumLauncherVersion);
        w.WriteString("requiredD2RLoaderVersion", c.RequiredD2RLoaderVersion);
        w.WriteString("requiredD2RLoaderSha256",  c.RequiredD2RLoaderSha256);
        w.WriteString("requiredD2RCoreSha256",    c.RequiredD2RCoreSha256);
        w.WriteString("requiredModVersion",       c.RequiredModVersion);
        w.WriteString("supportedGameVersion",     c.SupportedGameVersion);
        w.WriteEndObject();
    }

    /// <summary>
    /// The error code and label come from the StrictJsonObject passed in. The same missing field
    /// therefore reports ManifestInvalid inside a manifest and Usage in a standalone file.
    /// </summary>
    internal static BundleCompatibility ReadCompatibility(StrictJsonObject o)
    {
        var c = new BundleCompatibility(
            MinimumLauncherVersion:   o.String("minimumLauncherVersion"),
            RequiredD2RLoaderVersion: o.String("requiredD2RLoaderVersion"),
            RequiredD2RLoaderSha256:  o.String("requiredD2RLoaderSha256"),
            RequiredD2RCoreSha256:    o.String("requiredD2RCoreSha256"),
            RequiredModVersion:       o.String("requiredModVersion"),
            SupportedGameVersion:     o.String("supportedGameVersion"));
        // Reads all six values before the unknown-property check, so a missing value is reported
        // before an extra one.
        o.EnsureNoUnknown();
        return c;
    }

    /// <summary>The optional <c>compatibility</c>-file form: a standalone object with no envelope, allowed at
    /// the top level to carry the same values.</summary>
    public static BundleCompatibility ReadCompatibilityFile(ReadOnlyMemory<byte> utf8)
    {
        // Failures here use BundleErrorCode.Usage instead of ManifestInvalid, which keeps a bad
        // supplied compatibility file apart from a bad bundle.
        using var doc = StrictJsonObject.Parse(utf8, "compatibility file", BundleErrorCode.Usage);
        return ReadCompatibility(new StrictJsonObject(doc.RootElement, "compatibility", BundleErrorCode.Usage));
    }

    public static byte[] WriteCompatibilityFile(BundleCompatibility c)
    {
        ArgumentNullException.ThrowIfNull(c);
        using var stream = new MemoryStream();
        // With no braces, the using covers only the next statement, so the writer is disposed and
        // flushed before ToArray.
        using (var w = new Utf8JsonWriter(stream, JsonText.WriterOptions))
            WriteCompatibility(w, c);
        return stream.ToArray();
    }

    // --------------------------------------------------------------------
    // bundle.json
    // --------------------------------------------------------------------

    public static byte[] WriteDescriptor(BundleDescriptor d)
    {
        ArgumentNullException.ThrowIfNull(d);
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, JsonText.WriterOptions))
        {
            // This order differs from the manifest: format comes before schemaVersion here. The
            // two writers are independent, and each fixes its own byte layout.
            w.WriteStartObject();
            w.WriteString("format",         d.Format);
            w.WriteNumber("schemaVersion",  d.SchemaVersion);
            w.WriteString("bundleId",       d.BundleId.ToString("D"));
            w.WriteString("ladderId",       d.LadderId.ToString("D"));
            w.WriteNumber("revision",       d.Revision);
            w.WriteString("signingKeyId",   d.SigningKeyId);
            w.WriteString("manifestSha256",    d.ManifestSha256);
            w.WriteString("manifestSignature", d.ManifestSignature);
            w.WriteString("artifactFileName",  d.ArtifactFileName);
            w.WriteString("artifactSha256",    d.ArtifactSha256);
            w.WriteNumber("artifactSizeBytes", d.ArtifactSizeBytes);
            w.WriteString("createdAtUtc",      JsonText.FormatUtc(d.CreatedAtUtc));
            w.WriteNumber("fileCount",         d.FileCount);
            w.WriteNumber("totalSizeBytes",    d.TotalSizeBytes);
            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    public static BundleDescriptor ReadDescriptor(ReadOnlyMemory<byte> utf8)
    {
        // Every failure in this reader, including malformed JSON, is reported as
        // DescriptorMismatch.
        using var doc = StrictJsonObject.Parse(utf8, "bundle.json", BundleErrorCode.DescriptorMismatch);
        var o = new StrictJsonObject(doc.RootElement, "descriptor", BundleErrorCode.DescriptorMismatch);
        var d = new BundleDescriptor(
            Format:            o.String("format"),
            SchemaVersion:     o.Int32("schemaVersion"),
            BundleId:          o.Guid("bundleId"),
            LadderId:          o.Guid("ladderId"),
            Revision:          o.Int32("revision"),
            SigningKeyId:      o.String("signingKeyId"),
            ManifestSha256:    o.String("manifestSha256"),
            ManifestSignature: o.String("manifestSignature"),
            ArtifactFileName:  o.String("artifactFileName"),
            ArtifactSha256:    o.String("artifactSha256"),
            ArtifactSizeBytes: o.Int64("artifactSizeBytes"),
            CreatedAtUtc:      o.Utc("createdAtUtc"),
            FileCount:         o.Int32("fileCount"),
            TotalSizeBytes:    o.Int64("totalSizeBytes"));
        o.EnsureNoUnknown();
        // Format and version are checked only after all fields have been read and unknown
        // properties rejected. A descriptor missing fileCount therefore fails on that field, even
        // if its format is also wrong.
        if (d.Format != "fensaren-bundle-descriptor" || d.SchemaVersion != 2)
            throw new BundleException(BundleErrorCode.DescriptorMismatch, "bundle.json is not a schema 2 fensaren-bundle-descriptor.");
        // The comparison is ordinal and case-sensitive, so an artifact named "Bundle.zip" is
        // rejected.
        if (d.ArtifactFileName != "bundle.zip")
            throw new BundleException(BundleErrorCode.DescriptorMismatch, $"bundle.json names the artifact \"{d.ArtifactFileName}\", not bundle.zip.");
        return d;
    }
}
