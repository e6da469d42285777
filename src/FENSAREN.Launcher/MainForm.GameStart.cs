/*
 * Runs the window's long jobs and turns their progress into the button caption, progress bar and
 * status line. Play, Verify files and the other actions check the folder with ReadyRoot, then run
 * inside RunBusyAsync. RunBusyAsync waits for pending background work, hands the job the window's
 * closing token, and reports any known failure as the status or as the admin banner. Pipeline
 * progress lines reach TrackStage and FriendlyStatus through the Progress built in Options, and
 * download fractions reach ShowDownload; both do nothing once _busy is false. LoadRegionsAsync
 * fills the region box from the realm, and failures there never block Play.
 */
using System.Globalization;
using System.Security.Cryptography;
using FENSAREN.Api.Contracts;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.App.Theme;
using FENSAREN.Launcher.Auth;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Play;

namespace FENSAREN.Launcher.App;

internal sealed partial class MainForm
{
    /// <summary>
    /// The region list of the signed-in account for the remembered ladder (or the one the pipeline picks).
    /// </summary>
    private async Task LoadRegionsAsync()
    {
        // A failure here is only logged: the region box keeps its Automatic entry, and Play still
        // picks regions on its own.
        try
        {
            var api = new LauncherApiClient(_http);
            var service = new LoginService(api, TokenStore(), TimeProvider.System);
            // The session is resumed on the thread pool. Null means there is no usable sign-in;
            // the label is refreshed from the local store and the region list is left as it was.
            StoredSession? session = await Task.Run(() => service.ResumeAsync(_closing.Token));
            if (session == null)
            {
                UpdateSignedIn();
                return;
            }

            // A ladder saved in the settings is used as it is. Only without one does the pipeline
            // pick a ladder, which costs one more request to the realm.
            Guid ladder = _settings.LadderId
                ?? await Task.Run(() => PlayPipeline.PickLadderAsync(api, session.AccessToken, _closing.Token));
            IReadOnlyList<LobbyRegionResponse> regions = await Task.Run(
                () => api.RegionsAsync(ladder, session.AccessToken, _closing.Token));
            // FillRegions runs back on the UI thread because the awaits above resume on the
            // window's synchronization context.
            FillRegions(regions);
        }
        catch (Exception ex) when (ex is LauncherRefusalException or HttpRequestException or IOException or TaskCanceledException)
        {
            // The expected network, IO, refusal and timeout failures are logged as normal lines
            // through PlayPipeline.Describe. Anything else is logged below as an error, together
            // with its type name.
            Log("Regions could not be loaded (Play still chooses them): " + PlayPipeline.Describe(ex));
        }
        catch (Exception ex)
        {
            Log($"Regions could not be loaded (Play still chooses them): {ex.GetType().Name}: {ex.Message}", error: true);
        }
    }

    private void FillRegions(IReadOnlyList<LobbyRegionResponse> regions)
    {
        // The Automatic entry always comes first with a null Id, so items[0] is the fallback
        // selection and the Available flags of real regions never apply to it.
        var items = new List<object> { new RegionItem(null, AutomaticRegion, null) };
        items.AddRange(regions.Select(region => new RegionItem(region.Id, region.Name, region.Available)));
        _region.SetItems(items);
        // Select the remembered region again
        RegionItem? remembered = items.Cast<RegionItem>().FirstOrDefault(i => i.Id != null && string.Equals(i.Id, _settings.RegionId, StringComparison.Ordinal));
        // Only entries with an Id can match, and the match is ordinal, so a saved "eu" does not
        // match a realm id "EU". A null or vanished RegionId falls back to Automatic.
        _region.SelectedItem = remembered ?? items[0];
        // Example: regions eu (available) and us (not) log "Regions: eu (online), us (no server)".
        // An empty list logs "(none yet)".
        Log("Regions: " + (regions.Count == 0 ? "(none yet)" : string.Join(", ",
            regions.Select(r => r.Id + (r.Available ? " (online)" : " (no server)")))));
    }

    /// <summary>The pipeline options for the given game folder.</summary>
    private PlayOptions Options(string root) => new()
    {
        ApiBase = _api,
        D2RRoot = root,
        LadderId = _settings.LadderId,
        PreferredRegionId = _settings.RegionId,
        TokenStore = TokenStore(),
        UserAgent = new SystemBrowserUserAgent(RunMode.Live),
        Starter = _starter,
        Progress = new Progress<string>(line => { Log(line); TrackStage(line); }),
        DownloadProgress = new Progress<DownloadProgress>(ShowDownload),
        WidescreenFix = _settings.WidescreenFix,
    };

    /// <summary>
    /// A job's starting condition: the folder must be usable and, when Windows suggested it, confirmed. Returns the
    /// full folder path, or null after logging and showing why not.
    /// </summary>
    private string? ReadyRoot(string what)
    {
        // With fromUser true, FolderChanged also clears the status override and saves a valid,
        // confirmed path. It returns false both for an unusable folder and when admin rights are
        // needed; _adminNeeded tells the two apart.
        if (!FolderChanged(_folderBox.Text, fromUser: true))
        {
            // When admin rights are needed, the message names the current folder, or "this folder"
            // when the box text is not a valid path. Otherwise it points to the folder status
            // text.
            string msg = _adminNeeded
                ? FolderAccess.NeedsAdminMessage(CurrentRoot() ?? "this folder")
                : what + " needs a Diablo II: Resurrected folder with D2R.exe (see the red text on the left).";
            Log(msg, error: true);
            SetStatus(msg, StatusKind.Error);
            return null;
        }

        // FolderChanged has already checked this same trimmed text, so the full path here is the
        // folder that passed the check.
        string root = Path.GetFullPath(_folderBox.Text.Trim());
        // Confirmation is asked only for the folder Windows suggested. A No returns null, so the
        // job stops before anything is written.
        return ConfirmSuggestedRoot(root) ? root : null;
    }

    /// <summary>
    /// The launch button: sign-in, install and verification, game start; the run waits until the game ends.
    /// </summary>
    private async Task PlayAsync()
    {
        string? root = ReadyRoot("Play");
        if (root == null)
            return;

        // While _playing is set, CheckForUpdateAsync skips its work and a user close asks first.
        // The flag is cleared in finally, even when RunBusyAsync returns at once because another
        // job is running.
        _playing = true;
        try
        {
            // RunBusyAsync catches and reports the known failures itself, so the lines after the
            // pipeline await run only when the game ended normally.
            await RunBusyAsync("Play", async ct =>
            {
                Log("Play: " + root);
                // Options is built inside the job on the UI thread. Its Progress objects capture
                // that context, so the pipeline's reports are posted back to the window.
                PlayOptions options = Options(root);
                PlayReport report = await Task.Run(
                    () => new PlayPipeline(options, _http, TimeProvider.System).RunAsync(ct), ct);
                // The widescreen state from the realm is kept for the options window. The next
                // Play or Verify overwrites it.
                _widescreenState = report.Widescreen;
                Log($"The game ended ({report.LadderName}, regions {string.Join(", ", report.RegionIds)}). Press Play to play again.");
                // _finalStatus becomes the status override only after the work returns without an
                // exception.
                _finalStatus = ("The game ended. Press Play to play again.", StatusKind.Good);
            });
        }
        finally
        {
            _playing = false;
            // The pipeline may have signed in or refreshed the saved session, so the label is read
            // again from the local store.
            UpdateSignedIn();
            // fromUser is false, so this re-check never saves the folder to the settings.
            FolderChanged(_folderBox.Text, fromUser: false); // the loader files list may have changed
        }
    }

    /// <summary>Turns a pipeline progress line into the button caption and the status text.</summary>
    private void TrackStage(string line)
    {
        // Progress reports are posted to the UI thread and can arrive after SetBusy(false).
        // Dropping them keeps a late line from overwriting the idle PLAY caption and status.
        if (!_busy)
            return;

        // Lines with no matching tag leave the caption null, so the current caption stays. For
        // example, "[loader] downloading ..." keeps the UPDATING caption that ShowDownload sets.
        string? caption = null;
        // The tags are tried in order and each maps to one caption. Only two specific [loader]
        // lines mean installing, and [session] lines count only when they contain " written".
        if (line.StartsWith("[login]", StringComparison.Ordinal))
            caption = "SIGNING IN...";
        else if (line.StartsWith("[policy]", StringComparison.Ordinal) || line.StartsWith("[regions]", StringComparison.Ordinal) || line.StartsWith("[gate]", StringComparison.Ordinal))
            caption = "CONTACTING REALM...";
        else if (line.StartsWith("[loader] using the cached", StringComparison.Ordinal) || line.StartsWith("[loader] D2RLoader", StringComparison.Ordinal))
            caption = "INSTALLING D2RLOADER...";
        else if (line.StartsWith("[pin]", StringComparison.Ordinal) || line.StartsWith("[bundle]", StringComparison.Ordinal) || line.StartsWith("[graphics]", StringComparison.Ordinal))
            caption = "INSTALLING...";
        else if (line.StartsWith("[config]", StringComparison.Ordinal) || line.StartsWith("[verify]", StringComparison.Ordinal))
            caption = "VERIFYING...";
        else if (line.StartsWith("[repair]", StringComparison.Ordinal))
            caption = "RE-DOWNLOADING...";
        else if (line.StartsWith("[ticket]", StringComparison.Ordinal)
            || (line.StartsWith("[session] ", StringComparison.Ordinal) && line.Contains(" written", StringComparison.Ordinal)))
            caption = "STARTING...";
        else if (line.StartsWith("[launch] started", StringComparison.Ordinal))
        {
            // The launch line is handled apart from the others: it latches PLAYING, marks the game
            // as running so the button stands still, and shows a full, determinate bar. It returns
            // early so the generic status below does not replace the in-game text.
            _play.Caption = "PLAYING";
            _inGame = true;
            UpdatePlayStill();
            _progress.Indeterminate = false;
            _progress.Value = 1;
            SetStatus("In game. The launcher waits for the game to end, then tidies up its sign-in file.", StatusKind.Good);
            return;
        }

        if (caption != null)
        {
            _play.Caption = caption;
            // A caption change means a new stage has begun, so the bar goes back to indeterminate
            // until ShowDownload reports a fraction.
            _progress.Indeterminate = true;
        }

        // Download percentages are shown by ShowDownload
        if (!line.StartsWith("[loader] ", StringComparison.Ordinal) || !line.Contains("% (", StringComparison.Ordinal))
            SetStatus(FriendlyStatus(line), line.Contains("PROBLEM", StringComparison.Ordinal) ? StatusKind.Error : StatusKind.Info);
    }

    /// <summary>A plain sentence for a tagged pipeline progress line.</summary>
    internal static string FriendlyStatus(string line)
    {
        // Every tag check is an ordinal prefix test on the whole line.
        bool Is(string tag) => line.StartsWith(tag, StringComparison.Ordinal);

        // Lines with PROBLEM and lines with no tag keep their own wording; they are only stripped
        // of the tag and capitalized. Example: "[verify] PROBLEM: x" becomes "PROBLEM: x".
        if (line.Contains("PROBLEM", StringComparison.Ordinal) || !line.StartsWith('['))
            return StatusText(line);

        if (Is("[login] signed in as "))
        {
            // Example: "[login] signed in as Player (account)" gives "Signed in as Player.". The
            // name is cut at the first " (" only when that comes after at least one character.
            string name = line.Substring("[login] signed in as ".Length);
            int paren = name.IndexOf(" (", StringComparison.Ordinal);
            return "Signed in as " + (paren > 0 ? name.Substring(0, paren) : name) + ".";
        }
        // The specific [login] texts are tested before the bare tag, because the bare tag also
        // matches them.
        if (Is("[login] no saved sign-in"))
            return "Sign in in your browser and press Allow; the launcher waits for it.";
        if (Is("[login]"))
            return "Signing in...";
        if (Is("[root]"))
            return "Checking the game folder...";
        if (Is("[policy]") || Is("[regions]"))
            return "Contacting the realm...";
        if (Is("[gate]"))
            return "Checking your game version...";
        // The downloading line is tested before the generic [loader] case, which would otherwise
        // report "Getting D2RLoader...".
        if (Is("[loader] downloading"))
            return "Downloading D2RLoader...";
        if (Is("[loader]"))
        {
            // A version appears only when digits follow "D2RLoader ". For example, "[loader]
            // D2RLoader 1.2 ready" shows "Installing D2RLoader 1.2...".
            string? version = LoaderVersion(line);
            return version != null ? "Installing D2RLoader " + version + "..." : "Getting D2RLoader...";
        }
        if (Is("[pin]"))
        {
            string? version = LoaderVersion(line);
            return version != null ? "Verifying D2RLoader " + version + "..." : "Verifying D2RLoader...";
        }
        if (Is("[bundle]"))
            return "Installing the FENSAREN files...";
        if (Is("[graphics]"))
            return "Applying the graphics settings...";
        if (Is("[config]"))
            return "Writing the game settings...";
        if (Is("[verify]"))
            return "Verifying the FENSAREN files...";
        if (Is("[repair]"))
            return "Re-downloading the FENSAREN files...";
        if (Is("[ticket]") || Is("[session]"))
            return "Starting the game...";
        // Tags not listed here fall back to the stripped, capitalized line.
        return StatusText(line);
    }

    /// <summary>The version number after "D2RLoader " in a line, or null.</summary>
    private static string? LoaderVersion(string line)
    {
        const string Prefix = "D2RLoader ";
        int at = line.IndexOf(Prefix, StringComparison.Ordinal);
        // The character after the prefix must be an ASCII digit, so "D2RLoader zip" or a line that
        // ends right after the prefix gives null.
        if (at < 0 || at + Prefix.Length >= line.Length || !char.IsAsciiDigit(line[at + Prefix.Length]))
            return null;

        int start = at + Prefix.Length;
        int end = start;
        // The version runs up to the first space, comma, colon or semicolon, or to the end of the
        // line. Example: "[pin] D2RLoader 1.2.3, ok" gives "1.2.3".
        while (end < line.Length && line[end] is not (' ' or ',' or ':' or ';'))
            end++;
        return line.Substring(start, end - start);
    }

    /// <summary>The line without its "[tag] " prefix, starting with a capital letter.</summary>
    private static string StatusText(string line)
    {
        string text = line;
        if (line.StartsWith('['))
        {
            // Only a "] " after the first character strips the tag; "[x]" followed by no space
            // stays whole.
            int close = line.IndexOf("] ", StringComparison.Ordinal);
            if (close > 0)
                text = line.Substring(close + 2);
        }
        // An empty remainder is returned as it is, because there is no first character to
        // capitalize.
        return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    /// <summary>At most one progress step per whole percent while a download runs.</summary>
    private void ShowDownload(DownloadProgress progress)
    {
        if (!_busy)
            return;
        // Floor, not round: a fraction of 0.4567 shows 45 %, and 0.999 shows 99 % until the
        // download completes.
        int percent = (int)Math.Floor(progress.Fraction * 100);
        // Reports within the same whole percent are dropped. SetBusy resets _lastPercent to -1, so
        // the first report of each job always shows, even at 0 %.
        if (percent == _lastPercent)
            return;
        _lastPercent = percent;
        // A complete download switches to the install caption and an indeterminate bar, because
        // unpacking follows without any more fractions.
        if (progress.Fraction >= 1)
        {
            _play.Caption = "INSTALLING D2RLOADER...";
            _progress.Indeterminate = true;
            SetStatus("Installing " + progress.What + "...", StatusKind.Info);
            return;
        }
        _play.Caption = $"UPDATING {percent}%";
        _progress.Indeterminate = false;
        _progress.Value = progress.Fraction;
        // The detail figure sits at the right of the status line and is cleared again by
        // SetBusy(false).
        SetStatus("Downloading " + progress.What, StatusKind.Info, DownloadFigure(progress.BytesReceived, progress.TotalBytes));
    }

    /// <summary>
    /// The invariant culture keeps the dot as the decimal sign. Example: 5,242,880 of 10,485,760
    /// bytes gives "5.0 / 10.0 MB".
    /// </summary>
    private static string DownloadFigure(long received, long total) =>
        string.Create(CultureInfo.InvariantCulture, $"{received / 1048576.0:0.0} / {total / 1048576.0:0.0} MB");

    /// <summary>
    /// Runs one job at a time after the background work: a failure is logged and shown as the status, a refusal for
    /// missing administrator rights shows the admin banner instead.
    /// </summary>
    private async Task RunBusyAsync(string what, Func<CancellationToken, Task> work)
    {
        // A second job started while one runs is dropped without any message; the buttons are
        // disabled while busy anyway.
        if (_busy)
            return;

        // A status left by an earlier job must not outlive the start of this one.
        _statusOverride = null;
        _finalStatus = null;
        SetBusy(true, what);
        try
        {
            // Region loading and the widescreen check registered through Background finish first,
            // so they cannot race the job for the session or the UI.
            await _background;
            // Every job gets the window's closing token, so closing the window cancels the work.
            await work(_closing.Token);
            // Only a successful run shows the final status; an exception skips this line.
            _statusOverride = _finalStatus;
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // The window is closing.
        }
        catch (Exception ex) when (ex is LauncherRefusalException or HttpRequestException or IOException or UnauthorizedAccessException or CryptographicException or FENSAREN.Bundle.BundleException or OperationCanceledException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // PlayPipeline.Describe turns the exception into a readable line, which becomes both
            // an error log entry and the error status.
            string detail = what + ": " + PlayPipeline.Describe(ex);
            Log(detail, error: true);
            _statusOverride = (detail, StatusKind.Error);
            // A NeedsAdmin refusal in a window that is not elevated shows the admin banner.
            // Clearing the override lets IdleStatus show the admin status instead of the raw
            // error. When already elevated, the error text stays.
            if (ex is LauncherRefusalException refusal && refusal.Code == RefusalCode.NeedsAdmin && !_elevated)
            {
                _adminNeeded = true;
                _statusOverride = null;
            }
        }
        finally
        {
            // SetBusy touches the controls, so it is skipped once the window is disposed.
            if (!IsDisposed)
                SetBusy(false, what);
        }
    }

    /// <summary>The play button stands still in game and while the window is minimized.</summary>
    private void UpdatePlayStill()
    {
        // Still is also re-evaluated on every Resize, which is how minimizing reaches it.
        _play.Still = _inGame || WindowState == FormWindowState.Minimized;
    }

    private void SetBusy(bool busy, string what)
    {
        _busy = busy;
        // _inGame is cleared both when a job starts and when it ends, so PLAYING never outlives
        // the Play run.
        _inGame = false;
        UpdatePlayStill();
        if (busy)
        {
            // The keys must match the names the callers pass to RunBusyAsync; any other name shows
            // WORKING....
            _play.Caption = what switch
            {
                "Play" => "STARTING...",
                "Sign in" => "SIGNING IN...",
                "Sign out" => "SIGNING OUT...",
                "Verify files" => "VERIFYING...",
                "Re-download files" => "RE-DOWNLOADING...",
                "D2RLoader zip" => "INSTALLING D2RLOADER...",
                "Update" => "UPDATING...",
                _ => "WORKING...",
            };
            _progress.Value = 0;
            _progress.Indeterminate = true;
            // -1 never equals a computed percent, so the first download report of this job always
            // shows.
            _lastPercent = -1;
        }
        else
        {
            _progress.Value = 0;
            // The status override stays in place (the final status or the error), and only its
            // download detail is dropped.
            _detail = string.Empty;
        }
        // RefreshUi turns the new _busy value into enabled buttons, the PLAY caption and the
        // layout of the progress bar.
        RefreshUi();
    }
}
