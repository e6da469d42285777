namespace FENSAREN.Launcher.Config;

// The plugins' shared settings: where the API lives, which ladder players meet
// on and the regions. These are not secrets.
public sealed record SharedPluginSettings(Uri ApiBase, Guid LadderId, IReadOnlyList<string> RegionIds);

// The per-install secrets: the short-lived game token with its expiry, the
// launch ticket and the status session id.
public sealed record SessionSecrets(
    string GameToken,
    DateTimeOffset GameTokenExpiresAtUtc,
    string LaunchTicket,
    string StatusSessionId)
{
    // A record's default ToString prints member values; this one holds tokens.
    public override string ToString() => "SessionSecrets(redacted)";
}
