/*
 * Runs the actions behind the options window: verifying the installed files, re-downloading them,
 * installing D2RLoader from a user-picked zip, and the window itself with its widescreen toggle.
 * The file jobs resolve the folder through ReadyRoot, run inside RunBusyAsync, and pass their
 * report out through a local that the lambda assigns. A report that is still null afterwards means
 * the work did not finish, and RunBusyAsync has already said why. A verify that finds problems can
 * go straight on to a re-download. The options window's chosen action runs only after the dialog
 * returns. The widescreen check is registered as background work, so a job started meanwhile waits
 * for it.
 */
using FENSAREN.Api.Contracts;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.App.Theme;
using FENSAREN.Launcher.Auth;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Play;
using FENSAREN.Launcher.Safety;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.App;

internal sealed partial class MainForm
{
    /// <summary>
    /// Verify files: checks D2RLoader and the FENSAREN files against the realm without changing anything; problems offer
    /// a re-download.
    /// </summary>
    private async Task VerifyAsync()
    {
        // The name is the job's label in messages, and it must match SetBusy's caption table.
        string? root = ReadyRoot("Verify files");
        if (root == null)
            return;

        // The report stays null when the lambda throws, and also when RunBusyAsync returns at once
        // because another job is busy.
        VerifyReport? report = null;
        await RunBusyAsync("Verify files", async ct =>
        {
            Log("Verify files: " + root);
            PlayOptions options = Options(root);
            report = await Task.Run(() => new PlayPipeline(options, _http, TimeProvider.System).VerifyAsync(ct), ct);
            // The verify report carries the realm's widescreen state, which the options window
            // shows.
            _widescreenState = report.Widescreen;
        });
        if (report == null)
            return; // refusal/cancellation reported by the run

        // A clean result shows a good status and a message box with the loader version, file count
        // and bundle revision.
        if (report.Ok)
        {
            SetStatus($"Files verified: D2RLoader {report.LoaderVersion} and {report.FilesChecked} FENSAREN file(s) of revision {report.BundleRevision} match.", StatusKind.Good);
            ThemedMessageBox.Show(this,
                $"Everything matches the realm.\n\nD2RLoader {report.LoaderVersion}, {report.FilesChecked} FENSAREN file(s) of bundle revision {report.BundleRevision} ({report.LadderName}).",
                "Verify files", false, false, "Yes", "No", false);
            return;
        }

        // The status points to Re-download files even if the user then picks Later.
        SetStatus($"Verify files found {report.Problems.Count} problem(s): use Options > Re-download files.", StatusKind.Error);
        // At most six problems are listed. Example: nine problems give six lines plus "... and 3
        // more (see the log)".
        string list = string.Join("\n",
            report.Problems.Take(6).Select(p => "- " + p))
            + (report.Problems.Count > 6 ? $"\n- ... and {report.Problems.Count - 6} more (see the log)" : "");
        // Only the Re-download button starts a repair. By then Verify's run is over and _busy is
        // false, so RepairAsync runs its own folder check and busy run.
        if (ThemedMessageBox.Show(this, $"{report.Problems.Count} problem(s):\n\n{list}\n\nRe-download files fixes them. Re-download now?",
            "Verify files", true, false, "Re-download", "Later", false) == DialogResult.Yes)
        {
            await RepairAsync();
        }
    }

    /// <summary>Re-download files: replaces mismatching or missing files (the same flow as Play without the launch step).</summary>
    private async Task RepairAsync()
    {
        string? root = ReadyRoot("Re-download files");
        if (root == null)
            return;

        RepairReport? report = null;
        await RunBusyAsync("Re-download files", async ct =>
        {
            Log("Re-download files: " + root);
            PlayOptions options = Options(root);
            // The repair report lists the loader files it installed and the counts of files
            // written and checked.
            report = await Task.Run(() => new PlayPipeline(options, _http, TimeProvider.System).RepairAsync(ct), ct);
            _widescreenState = report.Widescreen;
        });
        // This re-check runs before the null test, so the folder status reflects files written by
        // a run that failed partway.
        FolderChanged(_folderBox.Text, fromUser: false); // the loader files list may have changed
        if (report == null)
            return;

        // Example: with no loader files installed, the status reads "D2RLoader 1.2 matched; 3
        // file(s) written, 40 checked. Ready to play."
        string loader = report.LoaderFilesInstalled.Count > 0
            ? "D2RLoader " + report.LoaderVersion + " installed again; "
            : "D2RLoader " + report.LoaderVersion + " matched; ";
        if (report.Ok)
            SetStatus($"Re-downloaded: {loader}{report.FilesWritten} file(s) written, {report.FilesChecked} checked. Ready to play.", StatusKind.Good);
        else
        {
            SetStatus($"Re-download finished with {report.Problems.Count} problem(s) left: see the log.", StatusKind.Error);
            // RefreshUi then lays out and shows the log panel, because LayoutUi reads _logOpen.
            _logOpen = true; // the problems are listed in the log's last lines
            RefreshUi();
        }
    }

    /// <summary>The options window's current model.</summary>
    private OptionsModel OptionsNow(bool checking) => new()
    {
        WidescreenFix = _settings.WidescreenFix,
        Widescreen = _widescreenState,
        Checking = checking,
        SignedInAs = _signedInAs,
        Busy = _busy,
        HasFolder = _folderOk,
        LauncherVersion = LauncherInfo.Version,
        Realm = _api.Host,
    };

    /// <summary>
    /// The options window: the widescreen toggle, folder shortcuts and the verify / re-download / sign-out actions,
    /// which run after the window closes. Without a known widescreen state it is read from the realm meanwhile.
    /// </summary>
    private async Task ShowOptionsAsync()
    {
        // The realm is asked only when the state is unknown, the user is signed in, no job is
        // running and this is not a preview.
        bool needsCheck = !_preview && _widescreenState == null && !_busy && _signedInAs != null;
        // Checking=true lets the dialog show that the state is still being read;
        // RefreshWidescreenStateAsync later applies a model with Checking false.
        using var dialog = new OptionsForm(OptionsNow(needsCheck));
        // The setting is saved at once, but it only affects the next Play or re-download, which
        // read it through Options.
        dialog.WidescreenChanged += on =>
        {
            SaveSettings(_settings with { WidescreenFix = on });
            Log("Graphics: widescreen / ultrawide fix (Beta) " + (on ? "on" : "off")
                + "; it applies at the next Play or Re-download files.");
        };
        // Try reports a shell failure in the log and status. A folder that no longer exists is
        // skipped with no message.
        dialog.OpenGameFolder += () => Try(() =>
        {
            string? gameRoot = CurrentRoot();
            if (gameRoot != null && Directory.Exists(gameRoot))
                Launch.ShellOpen.Folder(gameRoot);
        });
        dialog.OpenLogs += OpenLogsFolder;
        // The check is not awaited, so the dialog opens at once. Registering it with Background
        // makes the next job wait for it.
        if (needsCheck)
            Background(RefreshWidescreenStateAsync(dialog));
        // ShowDialog blocks until the window closes. The chosen action then runs here, outside the
        // dialog.
        dialog.ShowDialog(this);
        // Any other value, such as a plain close, runs nothing.
        switch (dialog.ChosenAction)
        {
            case OptionsAction.Verify:
                await VerifyAsync();
                break;
            case OptionsAction.Repair:
                await RepairAsync();
                break;
            case OptionsAction.SignOut:
                await SignOutAsync();
                break;
        }
    }

    /// <summary>Reads the realm's widescreen state for the options window; the window is updated when it is still open.</summary>
    private async Task RefreshWidescreenStateAsync(OptionsForm dialog)
    {
        // Failures here are only logged. The finally block still tells an open dialog that
        // checking is over.
        try
        {
            var api = new LauncherApiClient(_http);
            var service = new LoginService(api, TokenStore(), TimeProvider.System);
            // Without a resumable session the state stays unknown and no request is made.
            StoredSession? session = await Task.Run(() => service.ResumeAsync(_closing.Token));
            if (session != null)
            {
                Guid ladder = _settings.LadderId
                    ?? await Task.Run(() => PlayPipeline.PickLadderAsync(api, session.AccessToken, _closing.Token));
                (LadderResponse policy, _) = await Task.Run(
                    () => api.ClientPolicyAsync(ladder, session.AccessToken, _closing.Token));
                // The state is derived from the ladder's active bundle and its allowed extensions,
                // and it is kept for later options windows.
                _widescreenState = WidescreenOption.State(policy.ActiveBundle, policy.AllowedExtensions);
                Log("[graphics] " + WidescreenOption.Describe(_widescreenState.Value));
            }
        }
        catch (Exception ex) when (ex is LauncherRefusalException or HttpRequestException or IOException or TaskCanceledException)
        {
            Log("The graphics option could not be checked with the realm: " + PlayPipeline.Describe(ex));
        }
        catch (Exception ex)
        {
            Log($"The graphics option could not be checked with the realm: {ex.GetType().Name}: {ex.Message}", error: true);
        }
        finally
        {
            // The dialog may already be closed and disposed, because ShowOptionsAsync does not
            // wait for this check.
            if (!dialog.IsDisposed)
                dialog.Apply(OptionsNow(checking: false));
        }
    }

    /// <summary>Opens the logs folder in Explorer.</summary>
    private void OpenLogsFolder() => Try(() =>
    {
        // The logs folder is created first so that Explorer has something to open before any line
        // has been logged.
        Directory.CreateDirectory(LauncherPaths.LogsFolder);
        Launch.ShellOpen.Folder(LauncherPaths.LogsFolder);
    });

    /// <summary>Installs D2RLoader from a zip the user picked; its files must match the realm's pin.</summary>
    private async Task PickLoaderZipAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Pick the official D2RLoader zip you downloaded from d2rloader.net",
            Filter = "Zip files (*.zip)|*.zip",
            CheckFileExists = true,
        };
        // Cancelling the file dialog leaves everything unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // This path skips ReadyRoot: the folder box text is resolved directly, and only the
        // suggested-folder confirmation is asked.
        string root = Path.GetFullPath(_folderBox.Text.Trim());
        if (!ConfirmSuggestedRoot(root))
            return;
        string zip = dialog.FileName;
        await RunBusyAsync("D2RLoader zip", async ct =>
        {
            var api = new LauncherApiClient(_http);
            var service = new LoginService(api, TokenStore(), TimeProvider.System);
            // Without a saved session the job fails with an Auth refusal, which RunBusyAsync
            // reports, because the zip can only be checked against the realm's pin.
            StoredSession session = await Task.Run(() => service.ResumeAsync(ct), ct)
                ?? throw new LauncherRefusalException(RefusalCode.Auth, "Sign in first: the realm's D2RLoader pin is needed to check the zip.");
            Guid ladder = _settings.LadderId
                ?? await Task.Run(() => PlayPipeline.PickLadderAsync(api, session.AccessToken, ct), ct);
            (LadderResponse policy, _) = await Task.Run(() => api.ClientPolicyAsync(ladder, session.AccessToken, ct), ct);

            IReadOnlyList<string> installed = await Task.Run(() =>
            {
                // The installer writes through a file system wrapped in a path guard built for
                // this game folder.
                var guard = new GuardedFileSystem(RootedPathGuard.ForD2RRoot(root, RunMode.Live));
                // FromZip checks the zip's files against the realm's required D2RLoader pin and
                // returns the names it installed.
                return LoaderInstaller.FromZip(zip, guard, policy.RequiredD2RLoader);
            }, ct);
            // The version uses null-propagation, so a policy without a required loader prints an
            // empty version instead of throwing.
            Log($"D2RLoader {policy.RequiredD2RLoader?.Version} copied into {root}: {string.Join(", ", installed)} (each matches the realm's pin).");
            _finalStatus = ("D2RLoader " + policy.RequiredD2RLoader?.Version + " installed from your zip.", StatusKind.Good);
        });
        // This runs after success and after failure alike, so the loader hint matches what is now
        // on disk.
        FolderChanged(_folderBox.Text, fromUser: false); // the loader files list may have changed
    }
}
