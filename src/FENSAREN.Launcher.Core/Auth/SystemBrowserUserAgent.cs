using System.Diagnostics;

namespace FENSAREN.Launcher.Auth;

/// <summary>Opens the sign-in page in the player's default browser. A dry run never opens one.</summary>
public sealed class SystemBrowserUserAgent : IAuthorizeUserAgent
{
    private readonly RunMode _mode;

    public SystemBrowserUserAgent(RunMode mode)
    {
        ArgumentNullException.ThrowIfNull(mode);
        _mode = mode;
    }

    public string Description => "the default browser";

    public Task OpenAsync(Uri authorizeUrl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(authorizeUrl);
        // Refused before any process is started.
        if (_mode.IsDryRun)
        {
            throw new LauncherRefusalException(RefusalCode.LiveActionInDryRun,
                "A dry run does not open a browser; sign in with a test account.");
        }

        ct.ThrowIfCancellationRequested();
        // Mono's shell-execute of a URL fails after finding xdg-open, so there xdg-open is started directly.
        var info = Type.GetType("Mono.Runtime") is not null
            ? new ProcessStartInfo("xdg-open", "\"" + authorizeUrl.AbsoluteUri + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(authorizeUrl.AbsoluteUri) { UseShellExecute = true };
        // The process handle is released at once and the browser is not waited on. Process.Start
        // may return null, which the using statement accepts.
        using (Process.Start(info))
        {
        }

        return Task.CompletedTask;
    }
}
