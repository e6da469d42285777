using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.App.Theme;
using FENSAREN.Launcher.Auth;
using FENSAREN.Launcher.Core.Install;
using FENSAREN.Launcher.Core.Update;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;
using FENSAREN.Launcher.Play;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.App;

// Startup, setup, self-update, folder checks, sign-in and sign-out.
internal sealed partial class MainForm
{
    /// <summary>
    /// Startup: the release key note, the update handshake, the setup banner, the game folder, the local sign-in
    /// state, the self-update check and, with a saved session, the region list.
    /// </summary>
    private async Task OnShownAsync()
    {
        if (_preview)
            return;

        // Reading Handle creates the native windows now, before the first log line. A control
        // without a handle cannot take Invoke or BeginInvoke.
        _ = _logPanel.Handle;
        _ = _log.Handle;

        Log($"FENSAREN launcher {LauncherInfo.Version}; realm {_api}");

        // No key compiled in -> Play refuses at once.
        if (LauncherTrust.ProductionKeys.Count == 0)
            Log("This launcher has no release key compiled in, so Play will refuse (it cannot verify the FENSAREN download). Use the launcher from the FENSAREN website.", error: true);
        else
            Log("Release key(s): " + string.Join(", ", LauncherTrust.ProductionKeyIds));

        if (_elevated)
            Log("The launcher runs as administrator (the game it starts runs as administrator too).");

        AfterUpdateRestart();
        ShowSetupBanner();

        // A remembered folder wins, then what Windows suggests.
        string? rememberedRoot = LauncherChoices.SavedD2RRoot(_settings);
        string? suggested = rememberedRoot ?? LauncherChoices.SuggestD2RRoot(_settings);
        // Only a suggestion is unconfirmed; a remembered folder is trusted as it is. When neither
        // exists, nothing is unconfirmed.
        _unconfirmedRoot = rememberedRoot == null ? suggested : null;
        // Falls back to the raw setting even when SavedD2RRoot returned null, so FolderChanged
        // reports what is wrong with it.
        _folderBox.Text = suggested ?? _settings.D2RRoot ?? string.Empty;
        // A restart as administrator carries the folder over.
        if (_rootArgument != null && LauncherChoices.CheckD2RFolder(_rootArgument) == null)
        {
            // Taken only when CheckD2RFolder found no problem; otherwise the folder chosen above
            // stays.
            string carried = Path.GetFullPath(_rootArgument);
            // The remembered folder counts as confirmed.
            _unconfirmedRoot = rememberedRoot != null
                && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(rememberedRoot)),
                    Path.TrimEndingDirectorySeparator(carried), StringComparison.OrdinalIgnoreCase)
                ? null
                : carried;
            _folderBox.Text = carried;
            if (_elevated)
                Log("Restarted as administrator. If Windows asked for another account's password, this window uses that account's settings and sign-in (not yours): sign in again here, and later normal starts will not see what this window saves.");
        }

        // With fromUser false nothing is saved, and a status override set earlier is kept.
        FolderChanged(_folderBox.Text, fromUser: false);
        UpdateSignedIn();
        // The update check runs in parallel, independent of the sign-in.
        Task update = CheckForUpdateAsync(idle: false);
        if (LoadSession() != null)
            await Background(LoadRegionsAsync());
        await update;
    }

    /// <summary>Shows the setup banner while the launcher is not installed.</summary>
    private void ShowSetupBanner()
    {
        string? exe = Environment.ProcessPath;
        // The banner needs a known process path, a process that is not the installed launcher, and
        // no FENSAREN.exe already in the install folder.
        _showInstall = !string.IsNullOrEmpty(exe)
            && !SelfInstaller.IsInstalled(exe)
            && !File.Exists(Path.Combine(LauncherPaths.InstallFolder, "FENSAREN.exe"));
        RefreshUi();
    }

    /// <summary>Runs the setup dialog; when it started the installed launcher, this window closes.</summary>
    private void RunSetup()
    {
        if (_busy)
            return;

        using var dialog = new SetupForm(true);
        dialog.ShowDialog(this);
        if (dialog.StartedInstalled)
        {
            Log("Setup finished; the installed FENSAREN started, so this window closes.");
            Close();
        }
        else
        {
            if (dialog.Installed)
            {
                // Setup may have saved a folder: read the settings again.
                _settings = _settingsStore.Load();
                string? root = LauncherChoices.SavedD2RRoot(_settings);
                if (root != null)
                {
                    // A folder saved by setup counts as confirmed.
                    _unconfirmedRoot = null;
                    _folderBox.Text = root;
                    FolderChanged(root, fromUser: false);
                }
                Log($"Setup finished: FENSAREN is installed in {LauncherPaths.InstallFolder}.");
            }
            ShowSetupBanner();
        }
    }

    /// <summary>After a self-update: tells the previous launcher this one started, clears the failed-update record,
    /// updates the Apps &amp; features version and removes the old file.</summary>
    private void AfterUpdateRestart()
    {
        bool handshakeOk = false;
        string? updateOk = _launch.UpdateOkEvent;
        if (updateOk != null)
        {
            handshakeOk = UpdateHandshake.Signal(updateOk);
            Log(handshakeOk
                ? "[update] told the previous FENSAREN that this one started."
                : "[update] the previous FENSAREN no longer waits (it may have rolled back).");
        }

        string? from = _launch.UpdatedFrom;
        if (from == null)
            return;

        Log($"[update] FENSAREN was updated from {from} to {LauncherInfo.Version}.");
        // The record is cleared when the previous launcher took the signal or no handshake was
        // asked for; when it stopped waiting, it may have rolled back, so the failed release stays
        // recorded.
        if ((updateOk != null && handshakeOk) || updateOk == null)
        {
            if (_settings.FailedUpdate != null)
                SaveSettings(_settings with { FailedUpdate = null });
        }

        string? exe = Environment.ProcessPath;
        // Only the installed launcher has an Apps & features entry to update.
        if (string.IsNullOrEmpty(exe) || !SelfInstaller.IsInstalled(exe))
            return;

        try
        {
            if (new UninstallEntry().UpdateVersion(LauncherInfo.Version))
                Log($"[update] Apps & features now shows FENSAREN {LauncherInfo.Version}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log($"[update] the Apps & features version could not be updated: {ex.Message}");
        }

        // The old file is unlocked only after the previous launcher exits: sweep for a while.
        if (!handshakeOk)
            return;
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < 30 && File.Exists(SelfUpdateSwap.OldPath(exe)); i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                SelfUpdateSwap.CleanupAfterUpdate(exe);
            }
        });
    }

    /// <summary>Checks the launcher channel for a newer launcher and installs it, unless a recent failure of the same release holds it back.</summary>
    private async Task CheckForUpdateAsync(bool idle)
    {
        if (_preview || _updateRunning || _busy || _playing || IsDisposed)
            return;
        string? skipped = LauncherUpdater.SkipReason(Environment.ProcessPath, _elevated, _playing);
        if (skipped != null)
        {
            if (!idle)
                Log($"[update] no self-update: {skipped}.");
            return;
        }
        if (_updateFailedThisSession)
        {
            if (!idle)
                Log("[update] an update failed earlier in this session; FENSAREN tries again at the next start.");
            return;
        }

        _updateTimer.Enabled = true;
        // Set before the first await, so a timer tick arriving during the check returns at the
        // guard above; the finally clears it on every exit path.
        _updateRunning = true;
        try
        {
            SweepUpdateLeftovers();
            using FENSAREN.Bundle.Crypto.TrustedKeyStore? trust = LauncherTrust.CreateLive();
            using var updater = new LauncherUpdater(LauncherInfo.LauncherChannelBase, trust, LauncherInfo.Version);
            UpdateOffer? offer = await updater.CheckAsync(_closing.Token);
            if (offer == null)
            {
                if (!idle)
                    Log($"[update] FENSAREN {LauncherInfo.Version} is the newest.");
                return;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            FailedUpdate? failed = UpdateBackoff.ClampToNow(_settings.FailedUpdate, now);
            // A different instance means ClampToNow adjusted the stored record; it is saved so the
            // next start reads the same record.
            if (failed != null && !ReferenceEquals(failed, _settings.FailedUpdate))
                SaveSettings(_settings with { FailedUpdate = failed });
            // Takes both the version and the file's SHA-256, so the same version with a different
            // file is checked on its own.
            DateTimeOffset? retryAt = UpdateBackoff.RetryAt(_settings.FailedUpdate, offer.NewVersion, offer.File.Sha256, now);
            if (retryAt is { } when)
            {
                if (!idle)
                    Log(string.Create(CultureInfo.InvariantCulture,
                        $"[update] FENSAREN {offer.NewVersion} failed to start last time; it is tried again after {when.ToLocalTime():yyyy-MM-dd HH:mm}."));
                return;
            }
            // A record for another release is dropped, so its backoff never holds back a different
            // release.
            if (_settings.FailedUpdate != null
                && !UpdateBackoff.IsSameRelease(_settings.FailedUpdate, offer.NewVersion, offer.File.Sha256))
                SaveSettings(_settings with { FailedUpdate = null });

            Log($"[update] FENSAREN {offer.NewVersion} is available (this is {offer.CurrentVersion}).");
            // Re-checked because the await in CheckAsync let the user start other work in the
            // meantime.
            if (_busy || _playing || IsDisposed)
            {
                Log("[update] it is installed at the next start (the launcher is busy).");
                return;
            }
            await RunBusyAsync("Update", ct => UpdateNowAsync(updater, offer, ct));
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // Closing aborts the work.
        }
        catch (Exception ex) when (ex is LauncherRefusalException or HttpRequestException or IOException or UnauthorizedAccessException or FENSAREN.Bundle.BundleException or CryptographicException or OperationCanceledException or InvalidOperationException)
        {
            // Also reached by a cancellation not caused by closing, such as an HttpClient timeout,
            // which surfaces as a TaskCanceledException.
            Log("[update] could not check for a new FENSAREN: " + ex.Message);
        }
        finally
        {
            _updateRunning = false;
        }
    }

    /// <summary>Removes leftover files of earlier updates; the previous version is kept when this version is the one that failed before.</summary>
    private void SweepUpdateLeftovers()
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
            return;
        int swept = SelfUpdateSwap.SweepTemps(exe);
        // Only on a start without a handshake event: during a handshake the previous launcher is
        // still running, and its old file is left to the timed sweep in AfterUpdateRestart. The
        // hash delegate runs only when KeepOldAfterFailedUpdate asks for it.
        if (_launch.UpdateOkEvent == null && File.Exists(SelfUpdateSwap.OldPath(exe))
            && SelfUpdateSwap.KeepOldAfterFailedUpdate(_settings.FailedUpdate, LauncherInfo.Version, () => SelfUpdateSwap.TrySha256(exe)))
        {
            // The sweep runs at every check, but this notice is logged once per session.
            if (!_keptOldLogged)
            {
                _keptOldLogged = true;
                Log($"[update] FENSAREN {LauncherInfo.Version} is the update that failed to start earlier and was not rolled back completely; " +
                    $"{SelfUpdateSwap.OldPath(exe)} (the previous FENSAREN) is kept. If this FENSAREN misbehaves, close it and rename that file to {Path.GetFileName(exe)}.", error: true);
            }
        }
        else if (_launch.UpdateOkEvent == null && SelfUpdateSwap.DeleteStaleOld(exe))
            swept++;
        if (swept > 0)
            Log($"[update] removed {swept} leftover update file(s) from {Path.GetDirectoryName(exe)}.");
    }

    /// <summary>Stops a started new launcher and waits up to ten seconds for it to exit.</summary>
    private static void StopNewLauncher(Process process)
    {
        try
        {
            // Kill(false) stops only this process, not its children. WaitForExit(10000) waits at
            // most 10 s and does not throw on a timeout.
            if (!process.HasExited)
                process.Kill(false);
            process.WaitForExit(10000);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The process is gone or cannot be stopped.
        }
    }

    /// <summary>Rolls back to the previous launcher file and remembers the failed release. <paramref name="oldExe"/> is
    /// the moved previous version.</summary>
    private void RollBackFailedUpdate(string exe, UpdateOffer offer, string oldExe)
    {
        // The uninstall version is only corrected when the roll-back really put the old build back.
        bool restored = false;
        try
        {
            SelfUpdateSwap.Rollback(exe);
            // Set only once Rollback returns without throwing, so RestoreUninstallVersion never
            // runs after a partial rollback.
            restored = true;
            Log($"[update] rolled back to FENSAREN {LauncherInfo.Version}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LauncherRefusalException)
        {
            Log($"[update] the rollback failed: {ex.Message} Rename {oldExe} back to {exe} by hand if FENSAREN does not start.", error: true);
        }
        if (restored)
            RestoreUninstallVersion(exe);
        FailedUpdate failed = UpdateBackoff.Record(_settings.FailedUpdate, offer.NewVersion, offer.File.Sha256, DateTimeOffset.UtcNow);
        SaveSettings(_settings with { FailedUpdate = failed });
        // The delay is derived from the failure count of the recorded release.
        TimeSpan delay = UpdateBackoff.Delay(failed.Count);
        // {1:0} rounds the days to a whole number, for example 1.5 days (36 hours) prints as 2.
        Log(string.Format(CultureInfo.InvariantCulture,
            "[update] FENSAREN {0} is not tried again for {1:0} day(s) (failed {2} time(s)).", offer.NewVersion, delay.TotalDays, failed.Count));
    }

    /// <summary>Sets the Apps &amp; features version back to this launcher's version.</summary>
    private void RestoreUninstallVersion(string exe)
    {
        if (!SelfInstaller.IsInstalled(exe))
            return;
        try
        {
            string? from = new UninstallEntry().RestoreVersion(LauncherInfo.Version);
            // A null result means nothing changed; an empty string means the entry showed no
            // version before.
            if (from != null)
                Log($"[update] Apps & features shows FENSAREN {LauncherInfo.Version} again (it showed {(from.Length == 0 ? "no version" : from)}).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            Log("[update] the Apps & features version could not be set back: " + ex.Message);
        }
    }

    /// <summary>At most one progress step per whole percent while the update downloads.</summary>
    private void ShowUpdateDownload(string version, DownloadProgress progress)
    {
        if (!_busy)
            return;
        // Floor keeps 100% for the finished download, for example a Fraction of 0.999 shows 99 and
        // 0.4567 shows 45.
        int percent = (int)Math.Floor(progress.Fraction * 100);
        // Fractions in the same whole percent repaint nothing.
        if (percent == _lastPercent)
            return;
        _lastPercent = percent;
        _play.Caption = $"UPDATING {percent}%";
        _progress.Indeterminate = false;
        _progress.Value = progress.Fraction;
        SetStatus("Updating FENSAREN to " + version + "...", StatusKind.Info, DownloadFigure(progress.BytesReceived, progress.TotalBytes));
    }

    /// <summary>Picks the game folder with the folder dialog.</summary>
    private void Browse()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Locate your Diablo II: Resurrected folder (the folder with D2R.exe)",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
        };
        if (Directory.Exists(_folderBox.Text))
            dialog.InitialDirectory = _folderBox.Text;
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // A folder picked in the dialog counts as confirmed, and fromUser true saves it.
            _unconfirmedRoot = null;
            _folderBox.Text = dialog.SelectedPath;
            FolderChanged(dialog.SelectedPath, fromUser: true);
        }
    }

    /// <summary>Checks the folder, fills the folder status and remembers a valid path picked by the user; returns
    /// whether the folder is usable without administrator rights.</summary>
    private bool FolderChanged(string folder, bool fromUser)
    {
        // The flags are reset before any early return, so a bad folder leaves no stale admin or
        // loader state behind.
        _showLoaderHint = false;
        _adminNeeded = false;
        _folderOk = false;
        if (fromUser)
            _statusOverride = null;

        if (string.IsNullOrWhiteSpace(folder))
        {
            SetFolderStatus("Locate your Diablo II: Resurrected folder: press Browse... and choose the folder "
                + "with D2R.exe. (Install Diablo II: Resurrected with Battle.net first.)", FolderKind.Bad);
            return false;
        }

        string? problem = LauncherChoices.CheckD2RFolder(folder.Trim());
        if (problem != null)
        {
            SetFolderStatus(problem, FolderKind.Bad);
            return false;
        }

        string root = Path.GetFullPath(folder.Trim());
        // A folder Windows suggested is not remembered until confirmed.
        bool unconfirmedRoot = IsUnconfirmed(root);
        // Saved only when the user picked it, it is confirmed, and it differs from the stored path
        // ignoring case; this avoids needless writes.
        if (fromUser && !unconfirmedRoot && !string.Equals(root, _settings.D2RRoot, StringComparison.OrdinalIgnoreCase))
            SaveSettings(_settings with { D2RRoot = root });

        _folderOk = true;
        string version = GameVersion(root);
        var missing = LauncherChoices.MissingLoaderFiles(root);
        string readyText = unconfirmedRoot
            ? $"Found D2R {version} in the folder Windows lists. Play asks you to confirm it, or press Browse... to choose another folder."
            : $"Ready: D2R {version}.";
        if (missing.Count > 0)
        {
            _showLoaderHint = true;
            string hint = LauncherChoices.MissingLoaderMessage(root, missing);
            // One log line per checked folder
            if (!string.Equals(_loaderHintLogged, root, StringComparison.OrdinalIgnoreCase))
            {
                _loaderHintLogged = root;
                Log(hint);
            }
            SetFolderStatus(readyText + " D2RLoader is not installed yet: Play downloads the official D2RLoader and verifies it (or pick the zip yourself).", FolderKind.Hint, hint);
        }
        else
            SetFolderStatus(unconfirmedRoot
                ? readyText.Replace("Found D2R " + version, "Found D2R " + version + " and D2RLoader", StringComparison.Ordinal)
                : "Ready: D2R " + version + " and D2RLoader found.", unconfirmedRoot ? FolderKind.Hint : FolderKind.Good);

        // Write probe only for a confirmed folder
        if (!unconfirmedRoot && !_preview)
            CheckAccess(root);
        RefreshUi();
        return !_adminNeeded;
    }

    /// <summary>Write probe; on a refusal the admin banner appears instead of the folder status.</summary>
    private void CheckAccess(string root)
    {
        FolderAccessResult result;
        try
        {
            result = FolderAccess.Probe(root);
        }
        catch (Exception ex) when (ex is LauncherRefusalException or IOException or UnauthorizedAccessException)
        {
            Log("The folder could not be checked for write access: " + PlayPipeline.Describe(ex));
            return;
        }
        switch (result.Access)
        {
            case FolderWriteAccess.NeedsAdmin:
                // Without elevation the admin banner offers a restart. Already elevated, a restart
                // gains nothing, so the refusal shows as a folder problem.
                if (!_elevated)
                {
                    _adminNeeded = true;
                    Log(FolderAccess.NeedsAdminMessage(root), error: true);
                }
                else
                {
                    SetFolderStatus($"Windows refuses writes to {root} even with administrator rights: {result.Detail}", FolderKind.Bad);
                    Log($"Windows refuses writes to {root} even with administrator rights: {result.Detail}", error: true);
                }
                break;
            case FolderWriteAccess.OtherError:
                // No error: logging only, no banner.
                Log($"Write check of {root}: {result.Detail} (Play reports the real error if it cannot install).");
                break;
        }

        RefreshUi();
    }

    /// <summary>True while <paramref name="root"/> is the folder Windows suggested and the user has not confirmed it yet.</summary>
    private bool IsUnconfirmed(string root) => _unconfirmedRoot != null
        && string.Equals(Path.TrimEndingDirectorySeparator(root), Path.TrimEndingDirectorySeparator(Path.GetFullPath(_unconfirmedRoot)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Asks once before work starts in the suggested folder;
    /// a yes remembers it, a no stops the run before anything is written.</summary>
    private bool ConfirmSuggestedRoot(string root)
    {
        if (!IsUnconfirmed(root))
            return true;

        var answer = ThemedMessageBox.Show(this,
            "Install the FENSAREN mod into this Diablo II: Resurrected folder and start the game from it?\n\n" + root
                + "\n\nFENSAREN writes its mod (mods\\FENSARENLadder), the D2RLoader settings and its own files into that folder. Press No to choose another folder with Browse...",
            "Confirm the game folder",
            true, true, "Yes", "No", false);

        if (answer != DialogResult.Yes)
        {
            Log("Play cancelled: choose your Diablo II: Resurrected folder with Browse... first.", error: true);
            SetStatus("Play cancelled: choose your Diablo II: Resurrected folder with Browse... first.", StatusKind.Error);
            return false;
        }

        // After a Yes the folder is confirmed, so FolderChanged now runs the write probe, and its
        // result decides whether work may start.
        _unconfirmedRoot = null;
        SaveSettings(_settings with { D2RRoot = root });
        FolderChanged(root, fromUser: false);
        return !_adminNeeded;
    }

    /// <summary>The folder status in its own palette (ready / D2RLoader notice / problem).</summary>
    private void SetFolderStatus(string text, FolderKind kind, string? tooltip = null)
    {
        _folderStatus.Text = text;
        _folderStatus.ForeColor = kind switch
        {
            FolderKind.Good => Palette.GoldYellow,
            FolderKind.Hint => Palette.Beige,
            _ => Palette.Error,
        };
        // Hover help for long texts, or the caller's explicit tooltip
        _tips.SetToolTip(_folderStatus, tooltip ?? (text.Length > 120 ? text : null));
        RefreshUi();
    }

    /// <summary>The game version read from the version resource of D2R.exe.</summary>
    private static string GameVersion(string root)
    {
        try
        {
            // A missing D2R.exe throws FileNotFoundException, which is an IOException and shows as
            // "(unreadable)".
            FileVersionInfo resource = FileVersionInfo.GetVersionInfo(Path.Combine(root, "D2R.exe"));
            return GameBuildProbe.FromVersionResource(
                    resource.FileVersion, resource.FileMajorPart, resource.FileMinorPart, resource.FileBuildPart, resource.FilePrivatePart)
                ?.FileVersion ?? "(no version)";
        }
        catch (IOException)
        {
            return "(unreadable)";
        }
    }

    /// <summary>The admin banner's button: restarts as administrator with the current folder.</summary>
    private void RestartAsAdministrator()
    {
        try
        {
            // A false result means the elevation prompt was declined.
            if (!Elevation.RestartAsAdministrator(CurrentRoot()))
            {
                Log("Restart as administrator: Windows asked and the answer was No; nothing changed.");
                return;
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or LauncherRefusalException or IOException)
        {
            Log("Restart as administrator failed: " + ex.Message, error: true);
            SetStatus("Restart as administrator failed: " + ex.Message, StatusKind.Error);
            return;
        }
        Log("Restarting as administrator; this window closes.");
        Close();
    }

    private DpapiTokenStore TokenStore() => new(LauncherPaths.StateFileSystem(), "tokens", _api);

    /// <summary>The stored session if it belongs to this realm and its refresh lifetime has not passed.</summary>
    private StoredSession? LoadSession()
    {
        if (_preview)
            return null;
        try
        {
            StoredSession? session = TokenStore().Load();
            // A session from another realm, or one whose refresh lifetime has passed, is treated
            // as no session, so the window shows signed out.
            return session != null
                && string.Equals(session.ApiBase, _api.AbsoluteUri, StringComparison.OrdinalIgnoreCase)
                && session.RefreshExpiresAtUtc > DateTimeOffset.UtcNow
                ? session
                : null;
        }
        catch (LauncherRefusalException)
        {
            // A store that refuses to load also counts as signed out.
            return null;
        }
    }

    /// <summary>Shows the local sign-in state; no network.</summary>
    private void UpdateSignedIn()
    {
        _signedInAs = LoadSession()?.DisplayName;
        RefreshUi();
    }

    /// <summary>Signs in through the browser, then loads the region list.</summary>
    private async Task SignInAsync()
    {
        await RunBusyAsync("Sign in", async ct =>
        {
            Log("Opening the FENSAREN sign-in page in your browser; sign in there and press Allow ...");
            SetStatus("Sign in in your browser and press Allow; the launcher waits for it.", StatusKind.Info);
            var service = new LoginService(new LauncherApiClient(_http), TokenStore(), TimeProvider.System);
            // The browser wait runs off the UI thread and is given five minutes.
            StoredSession session = await Task.Run(
                () => service.LoginAsync(new SystemBrowserUserAgent(RunMode.Live), TimeSpan.FromMinutes(5), ct), ct);
            Log("Signed in as " + session.DisplayName + ".");
            _finalStatus = ("Signed in as " + session.DisplayName + ".", StatusKind.Good);
        });

        // Re-read from the token store, so the shown state matches what the store now holds,
        // whatever the sign-in outcome.
        UpdateSignedIn();
        await Background(LoadRegionsAsync());
    }

    /// <summary>Background work a later job waits for before it starts.</summary>
    private Task Background(Task check)
    {
        // A finished task is replaced; a running one is joined with the new one, so later jobs
        // wait for both. The caller gets only its own task back.
        _background = _background.IsCompleted ? check : Task.WhenAll(_background, check);
        return check;
    }

    private async Task SignOutAsync()
    {
        await RunBusyAsync("Sign out", async ct =>
        {
            var service = new LoginService(new LauncherApiClient(_http), TokenStore(), TimeProvider.System);
            await Task.Run(() => service.LogoutAsync(ct), ct);
            Log("Signed out; the saved sign-in is revoked and removed.");
        });

        _widescreenState = null;
        UpdateSignedIn();
    }
}
