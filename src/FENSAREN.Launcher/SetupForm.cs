/*
 * Runs a five-page setup wizard that copies the launcher into the per-user install folder,
 * registers it in Apps & features, makes shortcuts and saves the chosen game folder. NextAsync and
 * GoTo move between pages. CheckFolder and the runtime check store their results in fields, and
 * RefreshUi turns those fields into text, colours and button states before LayoutUi places the
 * controls that the current page shows. InstallAsync runs the file copy through Task.Run and does
 * the later steps after the await. It keeps _installing set throughout, which locks navigation and
 * closing. CreatePreview fills the same fields directly, and the _preview flag turns off disk,
 * registry and settings access.
 */
using System.ComponentModel;
using System.Globalization;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.App.Theme;
using FENSAREN.Launcher.Core.Install;
using FENSAREN.Launcher.Launch;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.App;

/// <summary>
/// The FENSAREN Setup wizard: five pages (Welcome, game folder, Visual C++ runtime,
/// install, done). FENSAREN installs for the current Windows user without
/// elevation; a setup started elevated refuses and tells the person to start
/// it again normally. The copy of the launcher runs on a worker thread.
/// </summary>
internal sealed class SetupForm : ThemedDialog
{
    public const string ElevatedMessage =
        "FENSAREN installs for your Windows user only. Close this window and start " +
        "the setup again normally (not as administrator).";

    /// <summary>
    /// Set only by the private constructor. When true, folder checks, settings loads, runtime
    /// checks and launching are all skipped, so the wizard only displays state.
    /// </summary>
    private readonly bool _preview;

    private readonly ThemedLabel _step = new() { SingleLine = true, ForeColor = Palette.DarkGrayGold };
    private readonly ThemedHeader _header = new();
    private readonly ThemedLabel _body = new() { ForeColor = Palette.Beige };

    // Page 2: the game folder.
    private readonly ThemedTextBox _folderBox = new() { TabIndex = 0, CompactPath = true };
    private readonly ThemedButton _browse = new() { Text = "Browse...", TabIndex = 1 };
    private readonly ThemedLabel _folderStatus = new();
    private readonly ThemedButton _folderAgain = new() { Text = "Check again", TabIndex = 2 };
    private readonly ThemedCheckBox _continueAnyway =
        new() { Text = "Continue anyway with this D2R version", Checked = false, TabIndex = 3 };
    /// <summary>
    /// Debounce timer for the folder box. It is not in Controls, so Dispose releases it explicitly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _folderTimer = new() { Interval = 350 };

    // Welcome + page 3.
    private readonly ThemedLabel _welcomeWarning = new() { ForeColor = Palette.Error };
    private readonly ThemedLabel _vcStatus = new();
    private readonly ThemedButton _vcGet =
        new() { Text = "Get it from Microsoft", Look = ButtonLook.Accent, TabIndex = 0 };
    private readonly ThemedButton _vcAgain = new() { Text = "Check again", TabIndex = 1 };
    private readonly ThemedLabel _vcWarning =
        new() { ForeColor = Palette.GoldYellow };
    /// <summary>
    /// This sentinel differs from every trimmed text, including the empty one, so the first
    /// unforced check (for example on Leave) still runs.
    /// </summary>
    private string _checkedFolder = "\0";   // never a real folder
    private SetupPage _page;
    /// <summary>
    /// Read by FolderAccepted, the folder status line and the Continue anyway checkbox visibility.
    /// </summary>
    private SetupFolderResult? _folderResult;        // null: no folder checked yet
    /// <summary>
    /// Makes the settings-based suggestion fill the box only on the first visit to the folder page,
    /// so text typed later survives Back and Next.
    /// </summary>
    private bool _folderSuggested;
    /// <summary>
    /// An empty list means the runtime was found. A non-empty list names what is missing, turns
    /// Next into Skip and shows the download button.
    /// </summary>
    private IReadOnlyList<string>? _vcMissing;       // null: not checked yet

    // Page 4: installing.
    private readonly ThemedProgressBar _progress = new();
    private readonly ThemedLabel _installStatus = new();
    /// <summary>
    /// While true, GoTo refuses to move, the close attempt is cancelled, and RefreshUi disables
    /// every navigation and folder button.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// The step text on the install page. An install error, when set, takes precedence over it in
    /// RefreshUi.
    /// </summary>
    private string? _installStep;
    private string? _installError;

    // Page 5: done.
    private readonly ThemedCheckBox _startNow =
        new() { Text = "Start FENSAREN now", Checked = true, TabIndex = 0 };
    private readonly ThemedLabel _doneWarning = new() { ForeColor = Warn };
    /// <summary>
    /// Set only at the end of a successful install. Installed, the Start now checkbox and Finish's
    /// launch all depend on it.
    /// </summary>
    private string? _installedExe;
    private IReadOnlyList<ShortcutFailure> _shortcutFailures = [];
    /// <summary>
    /// Made plus failed shortcuts. RefreshUi compares it with the failure count to detect that
    /// every shortcut failed.
    /// </summary>
    private int _shortcutCount;
    private bool _elevated;
    private string? _keptVersion;   // a newer FENSAREN was already installed and was kept

    // Navigation.
    private readonly ThemedButton _back = new() { Text = "Back", TabIndex = 10 };
    private readonly ThemedButton _cancel =
        new() { Text = "Cancel", TabIndex = 11, DialogResult = System.Windows.Forms.DialogResult.Cancel };
    private readonly ThemedButton _next =
        new() { Text = "Next", Look = ButtonLook.Accent, TabIndex = 12 };

    private static readonly Color Ok = Color.FromArgb(126, 204, 112);
    private static readonly Color Warn = Color.FromArgb(240, 200, 80);

    /// <param name="owned">True when another window owns this one: the form is
    /// then neither shown in the taskbar nor centred on the screen.</param>
    public SetupForm(bool owned = false) : this(owned, preview: false) { }

    private SetupForm(bool owned, bool preview) : base("FENSAREN Setup")
    {
        _preview = preview;
        // Elevation is checked once at construction. A preview is never elevated unless
        // CreatePreview sets the field.
        _elevated = !preview && FolderAccess.IsElevated();
        Text = "FENSAREN Setup";
        if (!owned)
        {
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
        }

        // Every page's controls are added once. LayoutUi then shows only those of the current page
        // by toggling Visible.
        Controls.AddRange([
            _step, _header, _body, _welcomeWarning,
            _folderBox, _browse, _folderStatus, _folderAgain, _continueAnyway,
            _vcStatus, _vcGet, _vcAgain, _vcWarning,
            _progress, _installStatus,
            _startNow, _doneWarning,
            _back, _cancel, _next,
        ]);

        _folderBox.Inner.PlaceholderText = "The folder with D2R.exe";
        _folderBox.Inner.AccessibleName = "Diablo II: Resurrected folder (the folder with D2R.exe)";
        _folderBox.Inner.TabIndex = 0;
        // The folder status refreshes 350 ms after the last keystroke (or paste),
        // never once per key.
        _folderBox.Inner.TextChanged += (_, _) =>
        {
            if (_preview) return;
            _folderTimer.Stop();
            // Restarting the timer on each change means a Tick, and so a check, happens only once
            // typing pauses for the interval.
            _folderTimer.Start();
        };
        // Unforced, so leaving the box re-checks only if the trimmed text changed since the last
        // check.
        _folderBox.Inner.Leave += (_, _) => CheckFolder();
        _folderBox.Inner.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
            {
                // Suppresses the key so Enter only forces a check of the box.
                e.SuppressKeyPress = true;
                CheckFolder(force: true);
            }
        };
        _folderTimer.Tick += (_, _) =>
        {
            // Stopped first so the Tick fires once per pause, not every interval.
            _folderTimer.Stop();
            CheckFolder();
        };
        _browse.Click += (_, _) => Browse();
        _folderAgain.Click += (_, _) => CheckFolder(force: true);
        _continueAnyway.CheckedChanged += (_, _) => RefreshUi();

        _vcGet.Click += (_, _) => OpenVcDownload();
        _vcAgain.Click += (_, _) =>
        {
            // Re-runs the runtime detection, for example after the person installed the runtime
            // from the download.
            _vcMissing = VcRuntimeCheck.Missing();
            RefreshUi();
        };

        // GoTo ignores pages outside Welcome..Done, so this does nothing from Welcome, where Back
        // is also hidden.
        _back.Click += (_, _) => GoTo(_page - 1);
        _next.Click += async (_, _) => await NextAsync();
        CancelButton = _cancel;
        // The window cannot be closed while the install runs.
        FormClosing += (_, e) =>
        {
            if (_installing) e.Cancel = true;
        };

        // LayoutReady must be true before this first RefreshUi, because RefreshUi only lays out
        // and repaints when it is set.
        LayoutReady = true;
        SetScale(UiScale);
        SizeToLogical();
        RefreshUi();
    }

    /// <summary>True when Finish started the installed FENSAREN.</summary>
    public bool StartedInstalled { get; private set; }

    /// <summary>True when Setup actually installed FENSAREN (false when still on a
    /// wizard page, or after a Cancel).</summary>
    public bool Installed => _installedExe is not null;

    /// <summary>The folder is usable: validated OK, or invalid but the person
    /// ticked "Continue anyway".</summary>
    private bool FolderAccepted =>
        _folderResult is { Ok: true } ||
        (_folderResult is { CanContinueAnyway: true } && _continueAnyway.Checked);

    /// <summary>
    /// The dialog's design size in the logical units that S() scales in LayoutUi.
    /// </summary>
    protected override Size LogicalSize => new(660, 560);

    // ---- navigation ---------------------------------------------------------

    private async Task NextAsync()
    {
        // Each page decides what Next means. Welcome moves on unless elevated, Folder moves on
        // only after a fresh check accepts the folder, Runtime always moves on (even as Skip),
        // Install runs or retries the install, and Done finishes.
        switch (_page)
        {
            case SetupPage.Welcome:
                if (!_elevated) GoTo(SetupPage.Folder);
                // Elevated start: the only action is Cancel (the notice says so).
                break;
            case SetupPage.Folder:
                // Forced, so a path typed but not yet checked (the debounce timer still pending)
                // is validated before the page is left.
                CheckFolder(force: true);
                if (FolderAccepted) GoTo(SetupPage.Runtime);
                break;
            case SetupPage.Runtime:
                GoTo(SetupPage.Install);
                break;
            case SetupPage.Install:
                await InstallAsync();
                break;
            default:
                Finish();
                break;
        }
    }

    private void GoTo(SetupPage page)
    {
        // Page changes are refused during an install and for values outside the enum's range,
        // which makes Back from Welcome a no-op.
        if (_installing || page < SetupPage.Welcome || page > SetupPage.Done) return;
        _page = page;
        if (!_preview && page == SetupPage.Folder)
        {
            if (!_folderSuggested)
            {
                _folderSuggested = true;
                var settings = LauncherSettingsStore.Default.Load();
                // The suggestion wins over the saved folder. With neither one, the box starts
                // empty and the forced check below reports that a folder must be chosen.
                _folderBox.Text = LauncherChoices.SuggestD2RRoot(settings) ?? settings.D2RRoot ?? string.Empty;
            }
            CheckFolder(force: true);
        }
        // The runtime is re-detected every time the page is entered, so a runtime installed
        // meanwhile is picked up.
        if (!_preview && page == SetupPage.Runtime) _vcMissing = VcRuntimeCheck.Missing();
        if (page == SetupPage.Install)
        {
            // Clearing a previous error here makes the button read Install again instead of Try
            // again when the page is re-entered.
            _installError = null;
            _installStep = null;
        }
        RefreshUi();
        (page == SetupPage.Folder ? _folderBox.Inner : page == SetupPage.Done ? (Control)_startNow : _next).Focus();
    }

    /// <summary>
    /// Validates the typed folder on the UI thread. A new guess may reset
    /// "Continue anyway" because it is acknowledged per folder. Re-checks only
    /// when the text changed (type, blur), unless forced (initial entry, Enter,
    /// Check again, Browse).
    /// </summary>
    private void CheckFolder(bool force = false)
    {
        if (_preview) return;
        // The text is trimmed before comparing and checking. For example, "D:\D2R " and "D:\D2R"
        // count as the same folder and do not trigger a second check.
        var typed = _folderBox.Text.Trim();
        bool sameText = string.Equals(typed, _checkedFolder, StringComparison.Ordinal);
        if (sameText && !force) return;
        var before = _folderResult;
        _checkedFolder = typed;
        _folderResult = typed.Length == 0
            ? new SetupFolderResult(false,
                "Choose the folder that holds D2R.exe (press Browse...).", null, false)
            : SetupFolderCheck.Check(typed);
        // The shown helper decides from the old result, the new result and whether the text was
        // unchanged whether the Continue anyway tick survives. Otherwise the tick is cleared, so
        // acknowledging one folder does not carry over to another.
        if (!SetupFolderCheck.KeepContinueAnyway(before, _folderResult, sameText))
            _continueAnyway.Checked = false;
        RefreshUi();
    }

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Locate your Diablo II: Resurrected folder (the folder with D2R.exe)",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
        };
        // Starts the dialog in the typed folder only when that folder exists; otherwise the dialog
        // keeps its own default start.
        if (System.IO.Directory.Exists(_folderBox.Text)) dialog.InitialDirectory = _folderBox.Text;
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _folderBox.Text = dialog.SelectedPath;
            // Forced, so picking the same folder again still re-validates it.
            CheckFolder(force: true);
        }
    }

    private void OpenVcDownload()
    {
        // Only these three exception kinds are caught. In that case a message box repeats the
        // download address so the person can open it by hand.
        try { ShellOpen.WebPage(new Uri("https://aka.ms/vs/17/release/vc_redist.x64.exe")); }
        catch (Exception e) when (
            e is System.ComponentModel.Win32Exception or System.IO.IOException or ArgumentException)
        {
            ThemedMessageBox.Show(this,
                $"The browser could not be opened: {e.Message}\n\nOpen https://aka.ms/vs/17/release/vc_redist.x64.exe yourself.",
                "Visual C++ runtime");
        }
    }

    // ---- install (worker thread) ---------------------------------------------

    private async Task InstallAsync()
    {
        // Guards against a second click during an install and against an unaccepted folder.
        if (_installing || !FolderAccepted) return;
        // The folder the person validated, as an absolute path. Accepted-but-invalid
        // (continue anyway) is recorded with the check's message.
        string folder = Path.GetFullPath(_checkedFolder);
        // A log note only. An accepted but invalid folder is recorded with its check message plus
        // "(continued anyway)".
        string folderNote = _folderResult?.Ok == true
            ? _folderResult.Message
            : $"{_folderResult?.Message} (continued anyway)";

        // Set and refreshed before any work, so the buttons and close are locked before the first
        // await.
        _installing = true;
        _installError = null;
        _keptVersion = null;
        _shortcutFailures = [];
        RefreshUi();
        try
        {
            // Paths are computed before the first install write.
            string self = Environment.ProcessPath
                ?? throw new InvalidOperationException("The setup's own path is unknown.");
            string installFolder = LauncherPaths.InstallFolder;
            string installed = Path.Combine(installFolder, "FENSAREN.exe");

            // Never overwrite a newer install. When the install folder already
            // holds a newer FENSAREN than this setup's product version, keep it and
            // still renew the shortcuts, the uninstall entry and the game folder.
            var entry = new UninstallEntry();
            string installedVersion = LauncherInfo.Version;  // what Apps & features records
            // The existing exe's file version is compared with this setup's version only when
            // FENSAREN.exe is already in the install folder. A non-null result is the installed
            // version that is kept.
            string? newer = File.Exists(installed)
                ? SetupVersionCheck.NewerInstalled(
                    FENSAREN.Launcher.Install.SelfInstaller.FileVersionOf(installed), LauncherInfo.Version)
                : null;
            string target;
            if (newer is not null)
            {
                SetStep($"FENSAREN {newer} is already installed (newer than this setup's "
                    + $"{LauncherInfo.Version}); keeping it...");
                target = installed;
                // The Apps & features entry then records the kept version, not this setup's.
                installedVersion = newer;
                _keptVersion = newer;
            }
            else
            {
                SetStep($"Copying FENSAREN to {installFolder}...");
                // Only the copy runs on a worker thread. The await resumes on the form's UI
                // thread, so the later registry, shortcut and settings steps and their SetStep
                // calls run there.
                target = await Task.Run(() =>
                    SelfInstaller.CopyTo(AppContext.BaseDirectory, Path.GetFileName(self),
                                         installFolder, "FENSAREN.exe"));
            }

            SetStep("Adding FENSAREN to Apps & features...");
            // The recorded size is the length of the exe that ends up installed, whether copied or
            // kept.
            entry.Write(installFolder, installedVersion, new FileInfo(target).Length);

            SetStep("Making the Desktop and Start Menu shortcuts...");
            // Shortcut failures do not stop the install. They are logged here and listed on the
            // Done page.
            var shortcuts = SelfInstaller.MakeShortcutsBestEffort(target);
            _shortcutFailures = shortcuts.Failed;
            _shortcutCount = shortcuts.Made.Count + shortcuts.Failed.Count;
            foreach (var failed in shortcuts.Failed)
                LauncherLog.Append($"Setup: the shortcut {failed.Shortcut} could not be made: "
                    + failed.Reason, important: true);

            SetStep("Saving your game folder...");
            var store = LauncherSettingsStore.Default;
            // Only the game folder and the install-answered flag change; every other saved setting
            // is carried over through the record's with-copy.
            store.Save(store.Load() with
            {
                D2RRoot = folder,
                InstallAnswered = true,
            });

            // Set only after every earlier step succeeded, so Installed stays false after any
            // failure.
            _installedExe = target;
            LauncherLog.Append(
                $"Setup: FENSAREN {installedVersion} {(newer is null ? "installed" : "kept (newer than the setup's " + LauncherInfo.Version + ")")} in {target}; " +
                $"shortcuts: {string.Join(", ", shortcuts.Made)}" +
                $"{(shortcuts.Failed.Count > 0 ? $" ({shortcuts.Failed.Count} failed)" : string.Empty)}; " +
                $"game folder {folder} ({folderNote})",
                important: false);
            // Must be cleared before GoTo, which refuses to change page while an install runs.
            _installing = false;
            GoTo(SetupPage.Done);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException
            or LauncherRefusalException or InvalidOperationException or ArgumentException
            or System.Runtime.InteropServices.COMException
            or System.Security.SecurityException)
        {
            // File-in-use failures get a hint to close a running FENSAREN. The error stays on the
            // install page and Next becomes Try again.
            bool fileInUse = e is IOException or UnauthorizedAccessException;
            _installError = fileInUse
                ? $"The install failed: {e.Message}\n\nIf FENSAREN is running, close it and press Try again."
                : $"The install failed: {e.Message}";
            // The blank line is flattened so the log entry stays on one line.
            LauncherLog.Append("Setup: " + _installError.Replace("\n\n", " "), important: true);
        }
        finally
        {
            // Runs after success and failure alike. The refresh is skipped if the form is already
            // disposed.
            _installing = false;
            _installStep = null;
            if (!IsDisposed) RefreshUi();
        }
    }

    /// <summary>
    /// Builds the Done page warning as paragraphs separated by blank lines. An empty result hides
    /// the warning label in LayoutUi.
    /// </summary>
    private string DoneWarnings()
    {
        var parts = new List<string>();
        if (_keptVersion is not null)
            parts.Add("A newer FENSAREN (" + _keptVersion + ") was already installed, so setup kept it " +
                "and only renewed the shortcuts, the Apps & features entry and your game folder.");
        foreach (var failed in _shortcutFailures)
            parts.Add($"The {ShortcutLabel(failed.Shortcut)} could not be made " +
                $"({failed.Reason.TrimEnd('.')}); start FENSAREN from {_installedExe}.");
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Names a shortcut by its folder: the current user's Desktop or Programs folder, or any folder
    /// ending in \Desktop or \Programs. For example, a path under ...\Start Menu\Programs gives
    /// "Start Menu shortcut", and anything else falls back to the full path.
    /// </summary>
    private static string ShortcutLabel(string shortcut)
    {
        string folder = Path.GetDirectoryName(shortcut) ?? string.Empty;
        if (string.Equals(folder, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                          StringComparison.OrdinalIgnoreCase) ||
            folder.EndsWith(@"\Desktop", StringComparison.OrdinalIgnoreCase))
            return "Desktop shortcut";
        if (string.Equals(folder, Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                          StringComparison.OrdinalIgnoreCase) ||
            folder.EndsWith(@"\Programs", StringComparison.OrdinalIgnoreCase))
            return "Start Menu shortcut";
        return "shortcut " + shortcut;
    }

    private void SetStep(string text)
    {
        // Clears nothing else. RefreshUi still shows an error in preference to this step text.
        _installStep = text;
        RefreshUi();
    }

    private void Finish()
    {
        // The installed FENSAREN is launched only when the box is ticked, an install succeeded and
        // this is not a preview.
        if (_startNow.Checked && _installedExe is not null && !_preview)
        {
            try
            {
                ShellOpen.Program(_installedExe);
                // Set after the launch call returns, so it stays false when starting failed.
                StartedInstalled = true;
            }
            catch (Exception e) when (e is FileNotFoundException or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                ThemedMessageBox.Show(this, "FENSAREN could not be started: " + e.Message
                    + "\n\nStart it from the FENSAREN shortcut on your Desktop.", "FENSAREN Setup");
            }
        }
        // The dialog closes with OK even when the launch failed and the message was shown.
        DialogResult = DialogResult.OK;
        Close();
    }

    // ---- UI ---------------------------------------------------------------

    private static string StepName(SetupPage page) => page switch
    {
        SetupPage.Welcome => "Welcome",
        SetupPage.Folder => "Game folder",
        SetupPage.Runtime => "Visual C++ runtime",
        SetupPage.Install => "Install",
        _ => "Done",
    };

    /// <summary>
    /// Derives every label, colour and button state from the fields, then re-lays out. It is called
    /// after each state change, from any thread.
    /// </summary>
    private void RefreshUi()
    {
        // Called off the UI thread: marshal to the form's thread instead.
        if (OnWorkerThread()) return;

        // The step number is the page's numeric value plus one. The invariant culture keeps the
        // number's formatting independent of regional settings.
        _step.Text = string.Create(CultureInfo.InvariantCulture,
            $"STEP {(int)_page + 1} OF 5  ·  {StepName(_page).ToUpperInvariant()}");
        string folder = _preview ? @"C:\Users\Wanderer\AppData\Local\Programs\FENSAREN" : LauncherPaths.InstallFolder;
        switch (_page)
        {
            case SetupPage.Welcome:
                _header.Text = "Welcome to FENSAREN";
                _welcomeWarning.Text = _elevated ? ElevatedMessage : string.Empty;
                _body.Text =
                    "FENSAREN is the launcher for the FENSAREN realm: it signs you in, keeps the FENSAREN files up to date " +
                    "and starts Diablo II: Resurrected with them.\n\n" +
                    $"Setup installs FENSAREN {LauncherInfo.Version} for this Windows user only, in\n{folder}\n" +
                    "It needs no administrator rights. It adds FENSAREN to the Desktop, the Start Menu and " +
                    "Apps & features, and FENSAREN updates itself from then on.\n\n" +
                    "You need Diablo II: Resurrected installed (Battle.net or Steam).";
                break;
            case SetupPage.Folder:
                _header.Text = "Your Diablo II: Resurrected folder";
                _body.Text =
                    "Choose the folder that holds D2R.exe. FENSAREN needs D2R 3.4.95032. FENSAREN adds its own " +
                    "files there when you press Play; it never changes your Battle.net or Steam settings.";
                break;
            case SetupPage.Runtime:
                _header.Text = "Microsoft Visual C++ runtime";
                _body.Text =
                    "D2RLoader, which starts Diablo II: Resurrected with the FENSAREN files, needs the Microsoft " +
                    "Visual C++ 2015-2022 runtime (x64). Most PCs already have it.";
                break;
            case SetupPage.Install:
                _header.Text = "Ready to install";
                _body.Text = "FENSAREN goes to\n" + folder + "\n\nShortcuts: Desktop and Start Menu\n"
                           + "Game folder: " + (_preview ? _folderBox.Text : _checkedFolder);
                break;
            default:
                _header.Text = "FENSAREN is installed";
                // When every shortcut failed, only the exe path (named in the
                // warning) is left: do not promise a shortcut that was not made.
                _body.Text = (_shortcutFailures.Count == _shortcutCount && _shortcutFailures.Count > 0
                        ? $"Start FENSAREN from {_installedExe}, sign in, and press Play.\n\n"
                        : "Start FENSAREN from the FENSAREN shortcut on your Desktop or in the Start Menu, sign in, and press Play.\n\n")
                    + "To remove FENSAREN later: Windows Settings > Apps > Installed apps > FENSAREN > Uninstall.";
                _doneWarning.Text = DoneWarnings();
                break;
        }

        _folderStatus.Text = _folderResult is null ? string.Empty
            : (_folderResult.Ok ? "✓ " : string.Empty) + _folderResult.Message;
        // The status is green when the folder is OK, yellow when it is invalid but can be accepted
        // with Continue anyway, and red otherwise.
        _folderStatus.ForeColor = _folderResult is null ? Palette.Error
            : _folderResult.Ok ? Ok : _folderResult.CanContinueAnyway ? Warn : Palette.Error;

        switch (_vcMissing)
        {
            case null:
                _vcStatus.Text = string.Empty;
                break;
            case { Count: 0 }:
                _vcStatus.Text = "✓ Found: the Visual C++ runtime is installed.";
                _vcStatus.ForeColor = Ok;
                break;
            case { Count: > 0 } missing:
                _vcStatus.Text = $"Missing: {string.Join(", ", missing)}.\n\n" +
                                 "Press \"Get it from Microsoft\": your browser downloads Microsoft's installer " +
                                 "(vc_redist.x64.exe) from Microsoft. Run it, then press Check again.";
                _vcStatus.ForeColor = Palette.Error;
                break;
        }
        // The skip warning appears only when something is missing; a null (unchecked) or empty
        // list clears it.
        _vcWarning.Text = _vcMissing is { Count: > 0 }
            ? "You can skip this, but D2RLoader may not start the game until the runtime is installed."
            : string.Empty;

        _installStatus.Text = _installError ?? _installStep ?? string.Empty;
        _installStatus.ForeColor = _installError is null ? Palette.White : Palette.Error;
        _progress.Indeterminate = _installing;

        _next.Text = _page switch
        {
            SetupPage.Runtime when _vcMissing is { Count: > 0 } => "Skip",
            SetupPage.Install => _installError is null ? "Install" : "Try again",
            SetupPage.Done => "Finish",
            _ => "Next",
        };
        // Next is disabled during an install, on the folder page until the folder is accepted, and
        // on the welcome page of an elevated start, which leaves Cancel as the only way out.
        _next.Enabled = !_installing && (_page != SetupPage.Folder || FolderAccepted) &&
                          (_page != SetupPage.Welcome || !_elevated);
        _back.Enabled = !_installing;
        _cancel.Enabled = !_installing;
        _browse.Enabled = !_installing;
        _folderAgain.Enabled = !_installing;
        CloseButton.Enabled = !_installing;
        // Re-assigned on every refresh so Enter always means Next.
        AcceptButton = _next;

        // The layout runs only once LayoutReady is set, which the constructor does before its
        // first refresh.
        if (LayoutReady)
        {
            LayoutUi();
            Invalidate(true);
        }
    }

    private bool OnWorkerThread()
    {
        // Returns true whenever the caller is not on the form's thread. It queues a refresh only
        // while the form still has a live handle, and otherwise the update is dropped.
        if (!InvokeRequired) return false;
        if (!IsDisposed && IsHandleCreated) BeginInvoke(RefreshUi);
        return true;
    }

    /// <summary>
    /// Fonts are re-applied first, so sizes measured below use them. Then visibility is set for the
    /// page, and the visible controls are stacked top-down with a running y. Back, Cancel and Next
    /// sit on a fixed bottom row.
    /// </summary>
    protected override void LayoutUi()
    {
        base.LayoutUi();
        _step.Font = Fonts.Small;
        _header.Font = Fonts.Header;
        _body.Font = Fonts.Body;
        _folderBox.Font = Fonts.Body;
        _folderStatus.Font = Fonts.Body;
        _welcomeWarning.Font = Fonts.Body;
        _doneWarning.Font = Fonts.Body;
        _continueAnyway.Font = Fonts.Option;
        _vcStatus.Font = Fonts.Body;
        _vcWarning.Font = Fonts.Small;
        _installStatus.Font = Fonts.Body;
        _startNow.Font = Fonts.Option;
        foreach (var button in new[] { _browse, _folderAgain, _vcGet, _vcAgain, _back, _cancel, _next })
            button.Font = Fonts.Button;

        SetupPage page = _page;
        var vcMissing = _vcMissing;
        // The Continue anyway checkbox appears only on the folder page for a failed check that
        // allows continuing, never for a failed check that does not.
        bool folderInvalid = page == SetupPage.Folder && _folderResult is { Ok: false } && _folderResult.CanContinueAnyway;
        _folderStatus.Visible = _folderBox.Visible = _browse.Visible = _folderAgain.Visible = page == SetupPage.Folder;
        _continueAnyway.Visible = folderInvalid;
        _welcomeWarning.Visible = page == SetupPage.Welcome && _elevated;
        bool missingVc = page == SetupPage.Runtime && vcMissing is { Count: > 0 };
        _vcStatus.Visible = _vcWarning.Visible = _vcAgain.Visible = page == SetupPage.Runtime;
        _vcGet.Visible = missingVc;
        _progress.Visible = page == SetupPage.Install && _installing;
        _installStatus.Visible = page == SetupPage.Install;
        _startNow.Visible = page == SetupPage.Done && _installedExe is not null;
        _doneWarning.Visible = page == SetupPage.Done && _doneWarning.Text.Length > 0;
        _back.Visible = page is SetupPage.Folder or SetupPage.Runtime or SetupPage.Install;
        _cancel.Visible = page != SetupPage.Done;

        // Margins and gaps are logical values passed through S(). The content width is the client
        // width minus a margin on each side.
        int pad = S(44f), x = pad, width = ClientSize.Width - 2 * pad;
        int y = S(80f) + S(2f);   // clear of the close button
        _step.SetBounds(x, y, width, _step.PreferredHeight(width));
        y += S(26f);
        _header.SetBounds(x, y, width, S(26f));
        y += S(26f) + S(16f);
        int bodyH = _body.PreferredHeight(width);
        _body.SetBounds(x, y, width, bodyH);
        y += bodyH + S(22f);

        int tall = S(36f);
        switch (page)
        {
            case SetupPage.Welcome:
                if (_elevated)
                    _welcomeWarning.SetBounds(x, y, width, _welcomeWarning.PreferredHeight(width));
                break;
            case SetupPage.Folder:
                // The Browse button is at least 120 logical units wide, or wider when its text
                // needs it. The text box takes the rest of the row minus the gap.
                int browseW = Math.Max(S(120f), _browse.PreferredWidth());
                _folderBox.SetBounds(x, y, width - browseW - S(12f), tall);
                _browse.SetBounds(x + width - browseW, y, browseW, tall);
                y += tall + S(14f);
                // At least 20 logical units high, so an empty status line still reserves its
                // space.
                int statusH = Math.Max(S(20f), _folderStatus.PreferredHeight(width));
                _folderStatus.SetBounds(x, y, width, statusH);
                y += statusH + S(12f);
                if (folderInvalid)
                {
                    int checkH = _continueAnyway.PreferredHeight(width);
                    _continueAnyway.SetBounds(x, y, width, checkH);
                    y += checkH + S(12f);
                }
                int againW = Math.Max(S(130f), _folderAgain.PreferredWidth());
                _folderAgain.SetBounds(x, y, againW, tall);
                break;
            case SetupPage.Runtime:
                int vcH = _vcStatus.PreferredHeight(width);
                _vcStatus.SetBounds(x, y, width, vcH);
                y += vcH + S(16f);
                int rowX = x;
                // Check again moves to the row's left edge when the download button is hidden.
                if (missingVc)
                {
                    int getW = Math.Max(S(150f), _vcGet.PreferredWidth());
                    _vcGet.SetBounds(rowX, y, getW, tall);
                    rowX += getW + S(12f);
                }
                int vcAgainW = Math.Max(S(130f), _vcAgain.PreferredWidth());
                _vcAgain.SetBounds(rowX, y, vcAgainW, tall);
                y += tall + S(14f);
                _vcWarning.SetBounds(x, y, width, _vcWarning.PreferredHeight(width));
                break;
            case SetupPage.Install:
                _progress.SetBounds(x, y, width, S(16f));
                y += S(16f) + S(14f);
                _installStatus.SetBounds(x, y, width, Math.Max(S(20f), _installStatus.PreferredHeight(width)));
                break;
            case SetupPage.Done:
                int startH = _startNow.PreferredHeight(width);
                _startNow.SetBounds(x, y, width, startH);
                y += startH + S(16f);
                if (_doneWarning.Text.Length > 0)
                    _doneWarning.SetBounds(x, y, width, _doneWarning.PreferredHeight(width));
                break;
        }

        // The bottom row sits 30 logical units above the client bottom. Next is right-aligned,
        // Cancel sits 12 units to its left, and Back is at the left margin.
        int navY = ClientSize.Height - S(30f) - tall;
        int nextW = Math.Max(S(130f), _next.PreferredWidth());
        _next.SetBounds(x + width - nextW, navY, nextW, tall);
        int cancelW = Math.Max(S(120f), _cancel.PreferredWidth());
        _cancel.SetBounds(_next.Left - S(12f) - cancelW, navY, cancelW, tall);
        int backW = Math.Max(S(110f), _back.PreferredWidth());
        _back.SetBounds(x, navY, backW, tall);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _folderTimer.Dispose();
        base.Dispose(disposing);
    }

    // ---- preview ------------------------------------------------------------

    /// <summary>Preview: shows the wizard with the given state, no disk or
    /// registry work.</summary>
    internal static SetupForm CreatePreview(Preview state)
    {
        // The constructor runs with preview set, then the initializer overwrites the state fields.
        // The nested initializers on the readonly controls set properties of the existing
        // controls.
        ArgumentNullException.ThrowIfNull(state);
        var form = new SetupForm(owned: false, preview: true)
        {
            _folderBox = { Text = state.Folder },
            _checkedFolder = state.Folder,
            _folderResult = state.FolderResult,
            _vcMissing = state.VcMissing,
            _installing = state.Installing,
            _installStep = state.InstallStep,
            _installError = state.InstallError,
            _installedExe = state.InstalledExe,
            _elevated = state.Elevated,
            _continueAnyway = { Checked = state.ContinueAnyway },
            _keptVersion = state.KeptVersion,
            _shortcutFailures = state.ShortcutFailures,
            _shortcutCount = state.ShortcutCount,
            _page = state.Page,
            _progress = { Phase = 0.6f },
        };
        // Needed because the constructor's own refresh ran before the preview state was filled in.
        form.RefreshUi();
        return form;
    }

    internal sealed record Preview
    {
        public SetupPage Page { get; init; }
        public string Folder { get; init; } = "";
        public SetupFolderResult? FolderResult { get; init; }
        public IReadOnlyList<string>? VcMissing { get; init; }
        public bool Installing { get; init; }
        public string? InstallStep { get; init; }
        public string? InstallError { get; init; }
        public string? InstalledExe { get; init; }
        public bool Elevated { get; init; }
        public bool ContinueAnyway { get; init; }
        public string? KeptVersion { get; init; }
        public IReadOnlyList<ShortcutFailure> ShortcutFailures { get; init; } = [];
        /// <summary>
        /// Defaults to two, the Desktop and Start Menu shortcuts, so previewed failures compare
        /// against a full set.
        /// </summary>
        public int ShortcutCount { get; init; } = 2;
    }
}
