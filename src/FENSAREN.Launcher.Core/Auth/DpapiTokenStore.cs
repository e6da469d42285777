using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Auth;

/// <summary>
/// The saved sign-in as JSON protected with DPAPI for the current user, in one file of a
/// <see cref="GuardedFileSystem"/> (which gives it a current-user ACL). A session of another realm
/// than <c>apiBase</c> is not loaded.
/// </summary>
public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>
    /// The largest file Load asks the file system for; this bounds what reaches Unprotect and the
    /// JSON reader.
    /// </summary>
    private const long MaxBytes = 64 * 1024;
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect. Changing this string makes every
    /// saved file fail to unprotect, so Load returns null for all of them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FENSAREN.Launcher.Auth.StoredSession");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly GuardedFileSystem _fs;
    private readonly string _apiBase;

    public DpapiTokenStore(GuardedFileSystem fs, string relativePath, Uri apiBase)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentException.ThrowIfNullOrEmpty(relativePath);
        ArgumentNullException.ThrowIfNull(apiBase);
        _fs = fs;
        RelativePath = relativePath;
        // Kept in AbsoluteUri form, the same form LoginService writes into StoredSession.ApiBase,
        // so the realm check in Load compares like with like.
        _apiBase = apiBase.AbsoluteUri;
    }

    /// <summary>The token file, relative to the file system's root.</summary>
    public string RelativePath { get; }

    /// <summary>The saved session of this realm; null when there is none or it cannot be read.</summary>
    public StoredSession? Load()
    {
        var protectedBytes = _fs.ReadFile(RelativePath, MaxBytes);
        if (protectedBytes is null)
        {
            return null;
        }

        try
        {
            var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<StoredSession>(json, Json);
            // A session saved for another realm reads as none, so its tokens are never handed to
            // this one; the file itself is left in place.
            return session is not null && string.Equals(session.ApiBase, _apiBase, StringComparison.OrdinalIgnoreCase)
                ? session
                : null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // Another user's, another machine's or a damaged file: not a sign-in.
            return null;
        }
    }

    public void Save(StoredSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var json = JsonSerializer.SerializeToUtf8Bytes(session, Json);
        _fs.WriteFile(RelativePath, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
    }

    public void Clear() => _fs.DeleteFile(RelativePath);
}
