namespace FENSAREN.Launcher.Auth;

/// <summary>
/// The launcher's storage of the signed-in <see cref="StoredSession"/>.
/// </summary>
public interface ITokenStore
{
    /// <summary>
    /// Null means no stored session is available.
    /// </summary>
    StoredSession? Load();
    void Save(StoredSession session);
    void Clear();
}
