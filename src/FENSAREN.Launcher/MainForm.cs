/*
 * Holds the launcher window's state, its construction, layout, painting, status line, event
 * wiring, settings saving, logging and closing. The private fields (_busy, _signedInAs, _folderOk,
 * _adminNeeded, _statusOverride and others) are changed by the partial files. RefreshUi is the one
 * place that maps them to enabled controls, the play button and the status, then lays out and
 * repaints. The status line shows _statusOverride when set, otherwise a status derived from the
 * state, and ApplyStatus skips values already shown. Log and SetStatus may be called from worker
 * threads and post themselves to the UI thread. A preview constructor builds the window without
 * loading settings, probing elevation or writing files, and ApplyPreview then forces a state.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.App.Theme;
using FENSAREN.Launcher.Core.Install;
using FENSAREN.Launcher.Core.Update;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;
using FENSAREN.Launcher.Play;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.App;

/// <summary>
/// The one launcher window: sign in, pick region and game folder, Play with a progress bar, verify, re-download, and a
/// log behind a small icon.
/// </summary>
internal sealed partial class MainForm : ThemedForm
{
    /// <summary>What the region list's automatic entry shows.</summary>
    private const string AutomaticRegion = "Automatic";

    /// <summary>
    /// IdleStatus shows this, muted, while the admin banner replaces the folder status.
    /// </summary>
    private const string AdminStatus = "Restart as administrator to continue.";

    /// <summary>
    /// Preview mode skips startup, session loading, settings saving and the log file.
    /// </summary>
    private readonly bool _preview;
    private readonly LauncherSettingsStore _settingsStore = LauncherSettingsStore.Default;
    private readonly LiveGameStarter _starter = new();
    /// <summary>
    /// OnFormClosing cancels this source, and every job and background request is given its token.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// The realm base is resolved once in the constructor. LoadSession only accepts a saved session
    /// whose ApiBase equals it.
    /// </summary>
    private readonly Uri _api;
    private readonly HttpClient _http;
    private readonly bool _elevated;

    /// <summary>
    /// SaveSettings replaces this value with a modified copy (the callers use "with"), and RunSetup
    /// reloads it from the store.
    /// </summary>
    private LauncherSettings _settings;
    /// <summary>
    /// Only SetBusy sets this flag. RunBusyAsync refuses a second job while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// This flag is true for the whole Play run, including the time the game is running.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// This flag stops an idle timer check from starting while another check is still running.
    /// </summary>
    private bool _updateRunning;

    /// <summary>
    /// An update failed in this session, so the automatic self-update check is skipped until the next start.
    /// </summary>
    private bool _updateFailedThisSession;

    /// <summary>The started update this window waits for; while set, a user close is postponed (see <see cref="OnFormClosing"/>).</summary>
    private SwapWait? _swapWait;

    /// <summary>The kept-old-version note is logged once per session.</summary>
    private bool _keptOldLogged;

    /// <summary>A close request arrived while the update was still running (see <see cref="_swapWait"/>).</summary>
    private bool _closeAfterUpdate;

    /// <summary>Checks for a new version on idle (every six hours).</summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 6 * 60 * 60 * 1000 };

    /// <summary>
    /// The empty default serves the preview window; the public constructor replaces it.
    /// </summary>
    private readonly LaunchArguments _launch = new();
    /// <summary>
    /// The rendered backdrop is cached for the current client size and scale. LayoutUi and
    /// OnScaleChanged drop it.
    /// </summary>
    private Bitmap? _backdrop;

    /// <summary>
    /// Null means not signed in. It decides which account buttons show and whether Play is armed.
    /// </summary>
    private string? _signedInAs;
    private bool _showInstall;
    private bool _adminNeeded;
    private bool _logOpen;
    private bool _folderOk;
    /// <summary>
    /// When set, this replaces the idle status. A user folder change or the start of a job clears
    /// it.
    /// </summary>
    private (string Text, StatusKind Kind)? _statusOverride;
    /// <summary>
    /// This starts at -1 so that the first download report of a job always shows.
    /// </summary>
    private int _lastPercent = -1;
    /// <summary>
    /// The detail (such as a download size) is shown only together with a status override.
    /// </summary>
    private string _detail = string.Empty;
    /// <summary>
    /// This remembers the folder the missing-loader hint was last logged for, so re-checking it
    /// does not repeat the line.
    /// </summary>
    private string? _loaderHintLogged;
    private WidescreenToggleState? _widescreenState;
    /// <summary>
    /// The folder passed on the command line, for example by a restart as administrator.
    /// OnShownAsync uses it if it passes the folder check.
    /// </summary>
    private readonly string? _rootArgument;

    private readonly IconButton _minimize;
    private readonly IconButton _closeWindow;
    private readonly IconButton _options;
    private readonly IconButton _logButton;

    // Left column: account, folder, region.
    private readonly ThemedPanel _left;
    /// <summary>
    /// Controls of the left column; LayoutLeft places them, and which ones show depends on the
    /// sign-in, admin and loader-hint state.
    /// </summary>
    private readonly ThemedHeader _accountHeader;
    private readonly ThemedLabel _signedIn;
    private readonly ThemedButton _signIn;
    private readonly ThemedButton _createAccount;
    private readonly ThemedButton _signOut;
    private readonly ThemedHeader _folderHeader;
    private readonly ThemedTextBox _folderBox;
    private readonly ThemedButton _browse;
    private readonly ThemedLabel _folderStatus;
    private readonly ThemedButton _pickZip;
    private readonly ThemedButton _loaderLink;
    private readonly ThemedPanel _adminBanner;
    private readonly ThemedLabel _adminText;
    private readonly ThemedButton _restartAdmin;
    private readonly ThemedHeader _regionHeader;
    /// <summary>
    /// The region choice is saved to the settings whenever the selected item's Id differs from the
    /// saved one.
    /// </summary>
    private readonly ThemedComboBox _region;

    // First run: the setup banner.
    private readonly ThemedPanel _installPanel;
    private readonly ThemedLabel _installText;
    private readonly ThemedButton _installButton;

    // The log behind the little icon (closed by default).
    private readonly ThemedPanel _logPanel;
    private readonly ThemedHeader _logHeader;
    private readonly RichTextBox _log;
    private readonly ThemedButton _openLogs;

    // Bottom right: live status and the launch button with its progress bar.
    private readonly ThemedLabel _status;
    private readonly ThemedLabel _statusDetail;
    private readonly ThemedProgressBar _progress;
    private readonly PlayButton _play;

    /// <summary>Hover help drawn in this window's colors.</summary>
    private readonly ToolTip _tips;

    /// <summary>True while the game is running.</summary>
    private bool _inGame;

    /// <summary>Shows the D2RLoader zip hint for the selected folder.</summary>
    private bool _showLoaderHint;

    /// <summary>
    /// The folder box still holds the game folder Windows itself suggested, not one picked or confirmed by the user -
    /// work in it asks for confirmation first.
    /// </summary>
    private string? _unconfirmedRoot;

    /// <summary>Background work that a new job waits for (see <see cref="Background"/>).</summary>
    private Task _background = Task.CompletedTask;

    /// <summary>
    /// The chained constructor runs first and already loads the settings and builds the controls,
    /// so the arguments are stored afterwards.
    /// </summary>
    public MainForm(LaunchArguments arguments)
        : this(preview: false)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        _launch = arguments;
        _rootArgument = arguments.Root;
    }

    private MainForm(bool preview)
    {
        _preview = preview;
        // A preview uses default settings and never reads the settings store.
        _settings = preview ? new LauncherSettings() : _settingsStore.Load();
        // A saved API base that LauncherChoices refuses falls back to the default realm.
        _api = SafeApiBase(_settings);
        _http = LauncherApiClient.CreateHttpClient(_api);
        // The elevation probe is skipped in preview, so a preview window never behaves as
        // elevated.
        _elevated = !preview && FolderAccess.IsElevated();
        Text = "FENSAREN " + LauncherInfo.Version;
        StartPosition = FormStartPosition.CenterScreen;
        // CreateIcon hands over a fresh icon: the window keeps a clone of it.
        using (Icon? icon = Art.CreateIcon())
            if (icon != null)
                Icon = (Icon)icon.Clone();

        // The title-bar buttons take no tab stops, so keyboard focus moves only through the
        // working controls.
        _minimize = new IconButton { Glyph = Glyph.Minimize, Framed = false, Text = "Minimize", TabStop = false };
        _closeWindow = new IconButton { Glyph = Glyph.Close, Framed = false, Text = "Close", TabStop = false };
        _options = new IconButton { Glyph = Glyph.Gear, Text = "Options", TabIndex = 3 };
        _logButton = new IconButton { Glyph = Glyph.Log, Text = "Log", TabIndex = 4 };

        _left = new ThemedPanel { TabIndex = 0 };
        _accountHeader = new ThemedHeader { Text = "Account" };
        _signedIn = new ThemedLabel
        {
            SingleLine = true,
            Align = ContentAlignment.MiddleLeft,
            Text = "Not signed in",
            EmphasisColor = Palette.LightGold,
        };
        _signIn = new ThemedButton { Text = "Sign in", TabIndex = 0 };
        _createAccount = new ThemedButton { Text = "Create account", Look = ButtonLook.Link, TabIndex = 1 };
        _signOut = new ThemedButton { Text = "Sign out", TabIndex = 2 };
        _folderHeader = new ThemedHeader { Text = "Game folder" };
        // The folder box shows the path compacted to the field width; Text always holds the real path.
        _folderBox = new ThemedTextBox { TabIndex = 3, CompactPath = true };
        _browse = new ThemedButton { Text = "Browse...", TabIndex = 4 };
        _folderStatus = new ThemedLabel();
        _pickZip = new ThemedButton { Text = "Pick D2RLoader zip...", TabIndex = 5 };
        _loaderLink = new ThemedButton { Text = "d2rloader.net", Look = ButtonLook.Link, TabIndex = 6 };
        _adminBanner = new ThemedPanel
        {
            Fill = Color.FromArgb(225, 40, 8, 8),
            Border = Color.FromArgb(150, 40, 30),
            CornerColor = Color.FromArgb(190, 60, 45),
            TabIndex = 7,
        };
        _adminText = new ThemedLabel
        {
            Text = "Administrator rights needed for this folder.",
            ForeColor = Palette.WhiteHot,
        };
        _restartAdmin = new ThemedButton { Text = "Restart as administrator", Look = ButtonLook.Accent, TabIndex = 0 };
        _regionHeader = new ThemedHeader { Text = "Region" };
        _region = new ThemedComboBox { TabIndex = 8, AccessibleName = "Region" };

        _installPanel = new ThemedPanel { TabIndex = 1, Framed = false, Fill = Color.FromArgb(150, 6, 5, 9) };
        _installText = new ThemedLabel { Text = SetupBannerText, ForeColor = Palette.Beige };
        _installButton = new ThemedButton { Text = "Run setup", TabIndex = 0 };

        _logPanel = new ThemedPanel { TabIndex = 5 };
        _logHeader = new ThemedHeader { Text = "Details" };
        _log = new RichTextBox
        {
            ReadOnly = true,
            BackColor = Palette.Field,
            ForeColor = Palette.Beige,
            BorderStyle = BorderStyle.None,
            WordWrap = true,
            DetectUrls = false,
            TabStop = false,
            HideSelection = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
        };
        _openLogs = new ThemedButton { Text = "Open logs folder", TabIndex = 0 };

        _status = new ThemedLabel { Align = ContentAlignment.TopLeft };
        _statusDetail = new ThemedLabel
        {
            SingleLine = true,
            Align = ContentAlignment.MiddleCenter,
            ForeColor = Palette.DarkGrayGold,
        };
        _progress = new ThemedProgressBar();
        _play = new PlayButton { TabIndex = 2 };

        // The tooltip is drawn by DrawTip, and its size comes from the Popup handler in
        // BuildControls.
        _tips = new ToolTip { OwnerDraw = true, InitialDelay = 400, ReshowDelay = 100 };

        // The order matters: the controls exist before the first region item is set. Events are
        // wired only after SelectedIndex is 0, so that first selection does not reach the save
        // handler. LayoutReady comes before SetScale so that scaling can lay out.
        BuildControls();
        _region.SetItems([new RegionItem(null, AutomaticRegion, null)]);
        _region.SelectedIndex = 0;
        WireEvents();
        LayoutReady = true;
        SetScale(UiScale);
        SizeToLogical();
        RefreshUi();
    }

    /// <summary>
    /// A window for screenshots, with no launch arguments.
    /// </summary>
    internal static MainForm CreatePreview() => new(preview: true);

    /// <summary>The logical size at 100 %.</summary>
    protected override Size LogicalSize => new(1200, 720);
    /// <summary>
    /// The minimum keeps the full logical height and allows only a narrower width.
    /// </summary>
    protected override Size LogicalMinimumSize => new(1060, 720);

    protected override bool Resizable => true;

    private void BuildControls()
    {
        // These controls sit directly on the form; the others are children of the panels added
        // below.
        Controls.AddRange(new Control[]
        {
            _minimize, _closeWindow, _options, _logButton,
            _left, _installPanel, _logPanel, _status, _statusDetail, _progress, _play,
        });
        // The log box is a plain RichTextBox, so it gets the dark theme separately.
        NativeTheme.UseDarkTheme(_log);

        _left.Controls.AddRange(new Control[]
        {
            _accountHeader, _signedIn, _signIn, _createAccount, _signOut,
            _folderHeader, _folderBox, _browse, _folderStatus, _pickZip, _loaderLink,
            _adminBanner, _regionHeader, _region,
        });
        _adminBanner.Controls.AddRange(new Control[] { _adminText, _restartAdmin });
        _installPanel.Controls.AddRange(new Control[] { _installText, _installButton });
        _logPanel.Controls.AddRange(new Control[] { _logHeader, _openLogs, _log });
        // The inner text box carries the placeholder, accessible name and tab order, because the
        // themed box wraps it.
        _folderBox.Inner.PlaceholderText = "The folder with D2R.exe";
        _folderBox.Inner.AccessibleName = "Diablo II: Resurrected folder (the folder with D2R.exe)";
        _folderBox.Inner.TabIndex = 0;
        _status.SingleLine = false;

        // The log starts hidden; the log button toggles _logOpen.
        _logPanel.Visible = false;
        _tips.Draw += DrawTip;
        // The size is measured with the same font and 420-pixel wrap width that DrawTip uses. The
        // extra 20 by 12 pixels cover DrawTip's inset of 10 by 6 on each side.
        _tips.Popup += (_, e) =>
        {
            Size size = TextRenderer.MeasureText(
                _tips.GetToolTip(e.AssociatedControl), Fonts.Small, new Size(S(420), int.MaxValue),
                TextFormatFlags.WordBreak);
            e.ToolTipSize = new Size(size.Width + S(20), size.Height + S(12));
        };
        _tips.SetToolTip(_options, "Options: graphics, verify / re-download files, account");
        _tips.SetToolTip(_logButton, "Show or hide the launcher log");
        _tips.SetToolTip(_minimize, "Minimize");
        _tips.SetToolTip(_closeWindow, "Close");
        _tips.SetToolTip(_loaderLink, "https://d2rloader.net");
        _tips.SetToolTip(_createAccount, "Opens the FENSAREN account page in your browser");
    }

    /// <summary>Hover help in this window's colors.</summary>
    private void DrawTip(object? sender, DrawToolTipEventArgs e)
    {
        // The tip is filled in the window's palette with a one-pixel gold border inside its
        // bounds.
        using (var fill = new SolidBrush(Palette.Basalt))
            e.Graphics.FillRectangle(fill, e.Bounds);
        using (var border = new Pen(Palette.DarkGold))
            e.Graphics.DrawRectangle(border, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
        var textBounds = Rectangle.Inflate(e.Bounds, -S(10), -S(6));
        TextRenderer.DrawText(
            e.Graphics, e.ToolTipText, Fonts.Small, textBounds, Palette.Beige,
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
    }

    protected override void OnScaleChanged()
    {
        // The backdrop draws scaled text and sizes, so a new scale requires a fresh render.
        _backdrop?.Dispose();
        _backdrop = null;

        // The fonts are reassigned on each scale change because the Fonts values depend on the
        // scale.
        _accountHeader.Font = _folderHeader.Font = _regionHeader.Font = _logHeader.Font = Fonts.Header;
        _signIn.Font = _signOut.Font = _browse.Font = _pickZip.Font = _restartAdmin.Font = _installButton.Font = _openLogs.Font = Fonts.Button;
        // This later assignment wins, so these two buttons end with the smaller button font.
        _pickZip.Font = _openLogs.Font = Fonts.ButtonSmall;
        _createAccount.Font = Fonts.Body;
        _loaderLink.Font = Fonts.Small;
        _signedIn.Font = Fonts.Body;
        _signedIn.EmphasisFont = Fonts.BodyBold;
        _folderBox.Font = Fonts.Body;
        _folderStatus.Font = Fonts.Small;
        _adminText.Font = Fonts.BodyBold;
        _region.Font = Fonts.Body;
        _region.NoteFont = Fonts.Tiny;
        _installText.Font = Fonts.Body;
        _log.Font = Fonts.Log;
        _status.Font = Fonts.Body;
        _statusDetail.Font = Fonts.Small;
        _play.Font = Fonts.Play;
        _play.SmallFont = Fonts.PlayBusy;
        _play.PercentFont = Fonts.PlayPercent;
    }

    // ------------------------------------------------------------------ layout

    /// <summary>The text logo, top-left, 336 px wide at 100 %.</summary>
    private Rectangle LogoRect()
    {
        // The height keeps the logo's aspect ratio. Example: a logo twice as wide as high becomes
        // 336 by 168 at 100 %.
        int width = S(336);
        int height = (int)Math.Round(width * Art.Logo.Height / (double)Art.Logo.Width);

        return new Rectangle(S(32), S(34), width, height);
    }

    /// <summary>The logo is the window's drag area.</summary>
    protected override bool IsDragArea(Point client) => LogoRect().Contains(client);

    /// <summary>
    /// This runs from RefreshUi whenever state changes, not only on resize.
    /// </summary>
    protected override void LayoutUi()
    {
        // The backdrop belongs to the size: it is rendered again on the next paint.
        _backdrop?.Dispose();
        // The next paint renders the backdrop again, now for the new size.
        _backdrop = null;

        int clientW = ClientSize.Width;
        int clientH = ClientSize.Height;
        // A minimized window can report a zero client size; layout is skipped until it has room.
        if (clientW <= 0 || clientH <= 0)
            return;

        const int titlebar = 32;

        // Title bar: close button in the corner, minimize left of it.
        int barW = S(titlebar * 1.5f);
        // Each title-bar button is 48 by 32 logical pixels. Close sits 2 pixels from the corner
        // and minimize touches it on the left.
        _closeWindow.SetBounds(clientW - S(titlebar * 1.5f) - S(2), S(2), barW, S(titlebar));
        _minimize.SetBounds(_closeWindow.Left - barW, S(2), barW, S(titlebar));

        // Option bar: gear + log.
        int iconSize = S(42);
        // The log icon sits 26 pixels from the right edge, and the options gear sits 10 pixels to
        // its left, both 42 pixels square.
        _logButton.SetBounds(clientW - S(26) - iconSize, S(50), iconSize, iconSize);
        _options.SetBounds(_logButton.Left - S(10) - iconSize, S(50), iconSize, iconSize);

        // The content starts 16 pixels under the logo and ends 24 pixels above the bottom.
        int contentTop = LogoRect().Bottom + S(16);
        int contentHeight = clientH - contentTop - S(24);

        int leftW = S(424);
        _left.SetBounds(S(24), contentTop, leftW, contentHeight);
        // The panel shrinks to its content when the left column needs less than the available
        // height.
        _left.Height = Math.Min(contentHeight, LayoutLeft(contentHeight));

        // Bottom right: the launch button; its glow margin lies around the button bounds.
        int g = _play.GlowMargin;
        // The button is 320 by 96 logical pixels. Its bounds grow by the glow margin on every
        // side, so the visible button keeps its place whatever the glow size.
        int w = S(320);
        int h = S(96);
        int right = clientW - S(28);
        int bottom = clientH - S(30);
        _play.SetBounds(right - w - g, bottom - h - g, w + 2 * g, h + 2 * g);

        int playLeft = right - w;
        int playTop = bottom - h;
        int statusLeft = _left.Right + S(34);
        int statusRight = playLeft - S(34);
        // The status column spans from the left panel to the play button, and it never gets
        // narrower than 40 pixels.
        int textW = Math.Max(S(40), statusRight - statusLeft);
        _progress.SetBounds(statusLeft, bottom - S(16) - S(6), textW, S(16));
        // The progress bar is visible only during a job.
        _progress.Visible = _busy;

        // While busy the status sits above the progress bar, otherwise on the bottom line.
        int statusBottom = _busy ? _progress.Top - S(10) : bottom - S(6);
        // The area has zero height: its top edge is the line the status text sits on, and
        // LayoutStatus grows the text upward from there.
        _statusArea = new Rectangle(statusLeft, statusBottom, textW, 0);

        LayoutStatus();

        // The log panel takes the middle area; the setup panel lies directly above the status.
        int middleBottom = Math.Min(playTop - S(26), _status.Top - S(20));
        // The right area runs from the status column to 26 pixels from the window edge; it is
        // shared by the setup banner and the log panel.
        int rightW = clientW - S(26) - statusLeft;
        _installPanel.Visible = _showInstall;
        if (_showInstall)
        {
            int buttonW = Math.Max(S(130), _installButton.PreferredWidth());
            int textAreaW = rightW - S(18) - buttonW - S(20) - S(14);
            int textHeight = _installText.PreferredHeight(textAreaW);
            int panelHeight = Math.Max(textHeight, S(36)) + S(16);
            _installPanel.SetBounds(statusLeft, middleBottom - panelHeight, rightW, panelHeight);
            _installText.SetBounds(S(18), (panelHeight - textHeight) / 2, textAreaW, textHeight);
            _installButton.SetBounds(rightW - S(14) - buttonW, (panelHeight - S(36)) / 2, buttonW, S(36));
            // The log panel now ends above the banner instead of above the status.
            middleBottom = _installPanel.Top - S(14);
        }

        _logPanel.Visible = _logOpen;
        int logTop = _options.Bottom + S(16);
        // The log panel keeps at least 120 pixels even when the window is short.
        int logPanelHeight = Math.Max(S(120), middleBottom - logTop);
        _logPanel.SetBounds(statusLeft, logTop, rightW, logPanelHeight);

        int panelWidth = _logPanel.Width;
        int logHeight = _logPanel.Height;
        // Open logs folder right aligned in the header band of the log card
        int openW = Math.Max(S(150), _openLogs.PreferredWidth());
        _logHeader.SetBounds(S(22), S(18), panelWidth - S(44) - openW - S(12), S(26));
        // The open-logs button sits right-aligned in the header band, and the header text takes
        // the rest of the width.
        _openLogs.SetBounds(panelWidth - S(22) - openW, S(14), openW, S(30));
        _log.SetBounds(S(22), S(56), panelWidth - S(44), Math.Max(S(20), logHeight - S(56) - S(20)));

        // The log button stays latched while the log is open.
        _logButton.Latched = _logOpen;
        _logButton.Invalidate();
    }

    /// <summary>The area whose top edge is the status text's bottom line; its detail sits at the right edge.</summary>
    private Rectangle _statusArea;

    private void LayoutStatus()
    {
        Rectangle area = _statusArea;
        // Nothing is placed before LayoutUi has computed a width.
        if (area.Width <= 0)
            return;

        int detailWidth = 0;
        _statusDetail.Visible = _detail.Length > 0;
        if (_detail.Length > 0)
            detailWidth = TextRenderer.MeasureText(_detail, _statusDetail.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + S(4);

        // With a detail, the status narrows to leave room for it and goes single-line. Its height
        // is clamped between 18 and 56 logical pixels.
        int statusWidth = detailWidth > 0 ? Math.Max(S(40), area.Width - detailWidth - S(14)) : area.Width;
        _status.SingleLine = detailWidth > 0;
        int statusHeight = Math.Min(
            Math.Max(_status.PreferredHeight(statusWidth), S(18)), S(56));

        _status.SetBounds(area.Left, area.Top - statusHeight, statusWidth, statusHeight);
        if (detailWidth > 0)
        {
            int statusLine = _status.LineHeight();
            int detailLine = _statusDetail.LineHeight();
            // The detail is positioned from the status bottom: 2 pixels up, minus 22 % of a status
            // line and 78 % of a detail line, so the smaller text lines up with the status line's
            // text.
            int detailTop = (int)Math.Round(_status.Bottom - S(2) - statusLine * 0.22f - detailLine * 0.78f);
            _statusDetail.SetBounds(area.Right - detailWidth, detailTop, detailWidth, detailLine + S(2));
        }
    }

    /// <summary>The left column; returns the height of the placed content.</summary>
    private int LayoutLeft(int maxHeight)
    {
        int width = _left.Width;
        int padX = S(26);
        int innerW = width - 2 * padX;
        // The column starts 22 pixels down. Each block then adds its height and a gap to y, and
        // the final y is the content height.
        int y = S(22);

        int headerH = S(26);
        int fieldH = S(36);

        _accountHeader.SetBounds(padX, y, innerW, headerH);
        y += headerH + S(10);
        _signedIn.SetBounds(padX, y, innerW, S(26));
        y += S(26) + S(10);
        // Signed in shows only Sign out; signed out shows Sign in with the create-account link
        // beside it.
        bool logged = _signedInAs != null;
        _signIn.Visible = !logged;
        _createAccount.Visible = !logged;
        _signOut.Visible = logged;
        if (logged)
            _signOut.SetBounds(padX, y, Math.Max(S(130), _signOut.PreferredWidth()), fieldH);
        else
        {
            _signIn.SetBounds(padX, y, Math.Max(S(130), _signIn.PreferredWidth()), fieldH);
            _createAccount.SetBounds(_signIn.Right + S(18), y, _createAccount.PreferredWidth(), fieldH);
        }
        y += fieldH + S(24);

        _folderHeader.SetBounds(padX, y, innerW, headerH);
        y += headerH + S(12);
        int browseW = Math.Max(S(112), _browse.PreferredWidth());
        // The folder box takes the row's width minus the Browse button and an 8-pixel gap.
        _folderBox.SetBounds(padX, y, innerW - browseW - S(8), fieldH);
        _browse.SetBounds(padX + innerW - browseW, y, browseW, fieldH);
        y += fieldH + S(10);

        // Region below the folder status text
        int regionFixedH = S(24) + headerH + S(12) + fieldH + S(24);

        // The admin banner and the folder status are shown one at a time, never together; the
        // loader buttons show only with the status.
        _adminBanner.Visible = _adminNeeded;
        _folderStatus.Visible = !_adminNeeded;
        _pickZip.Visible = !_adminNeeded && _showLoaderHint;
        _loaderLink.Visible = !_adminNeeded && _showLoaderHint;

        if (_adminNeeded)
        {
            // Administrator banner: explanation + one button
            int bannerTextW = innerW - S(32);
            int bannerTextH = _adminText.PreferredHeight(bannerTextW);
            // The banner height is the padding, the wrapped text, a gap and the 34-pixel button.
            int bannerH = S(14) + bannerTextH + S(10) + S(34) + S(16);
            _adminBanner.SetBounds(padX, y, innerW, bannerH);
            _adminText.SetBounds(S(16), S(14), bannerTextW, bannerTextH);
            _restartAdmin.SetBounds(S(16), S(14) + bannerTextH + S(10), Math.Min(bannerTextW, Math.Max(S(220), _restartAdmin.PreferredWidth())), S(34));
            y += bannerH;
        }
        else
        {
            // The folder status takes the free height
            int hintH = _showLoaderHint ? S(10) + S(32) : 0;
            // The status gets the height left after the loader buttons and the fixed region block.
            // A negative remainder gives 0, so a long text is clipped instead of pushing the
            // region box out of the panel.
            int freeH = maxHeight - y - hintH - regionFixedH;
            int statusH = Math.Max(0, Math.Min(_folderStatus.PreferredHeight(innerW), freeH));
            _folderStatus.SetBounds(padX, y, innerW, statusH);
            y += statusH;

            if (_showLoaderHint)
            {
                y += S(10);
                int zipW = Math.Max(S(190), _pickZip.PreferredWidth());
                _pickZip.SetBounds(padX, y, zipW, S(32));
                _loaderLink.SetBounds(_pickZip.Right + S(16), y, _loaderLink.PreferredWidth(), S(32));
                y += S(32);
            }
        }

        y += S(24);

        _regionHeader.SetBounds(padX, y, innerW, headerH);
        y += headerH + S(12);
        _region.SetBounds(padX, y, innerW, fieldH);
        y += fieldH + S(24);

        return y;
    }

    /// <summary>Paints the cached backdrop; it is rendered again only when the client size changed.</summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Size client = ClientSize;
        if (client.Width <= 0 || client.Height <= 0)
            return;
        // The cached bitmap is reused until the client size changes; a scale change clears it
        // elsewhere.
        if (_backdrop == null || _backdrop.Size != client)
        {
            _backdrop?.Dispose();
            _backdrop = RenderBackdrop(client);
        }

        Graphics graphics = e.Graphics;
        // SourceCopy: the backdrop replaces what was there instead of blending with it
        graphics.CompositingMode = MonoSafeDpi.OnMono ? CompositingMode.SourceOver : CompositingMode.SourceCopy; // libgdiplus blits SourceCopy as black; the backdrop is opaque
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Only the clipped rectangle is copied, with nearest-neighbour sampling, so a partial
        // repaint copies pixels one to one.
        graphics.DrawImage(_backdrop, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
        graphics.CompositingMode = CompositingMode.SourceOver;
    }

    private Bitmap RenderBackdrop(Size size)
    {
        // Premultiplied ARGB is the 32-bit format GDI+ draws fastest.
        Bitmap backdrop = new(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(backdrop);
        var full = new Rectangle(Point.Empty, size);

        using (var void_ = new SolidBrush(Palette.Void))
            graphics.FillRectangle(void_, full);

        // The background art covers the window, shifted to the right and slightly up.
        Image art = Art.Background;
        // The art is at least 116 % of the window width and tall enough to cover it. Its x
        // position is clamped so both edges stay covered. Example: a 1200 by 720 window and an art
        // aspect of 0.5 give a 1440 by 720 art band at x 0.
        float artAspect = (float)art.Height / art.Width;
        float artW = Math.Max(size.Width * 1.16f, size.Height / artAspect);
        float bandH = artW * artAspect;
        float artX = Math.Clamp(size.Width * 0.665f - artW * 0.5f, size.Width - artW, 0f);
        float artY = -(bandH - size.Height) * 0.05f;
        Art.DrawHighQuality(graphics, art, new RectangleF(artX, artY, artW, bandH));

        // Left shadow column, fading out at 64 % of the window width
        float leftShadowW = size.Width * 0.64f;
        // The gradient brush is one pixel wider on both sides than the filled area.
        using (var leftShadowBrush = new LinearGradientBrush(new RectangleF(-1, 0, leftShadowW + 2, size.Height), Color.Black, Color.Transparent, LinearGradientMode.Horizontal))
        {
            leftShadowBrush.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Palette.WithAlpha(Palette.Void, 235), Palette.WithAlpha(Palette.Void, 205), Palette.WithAlpha(Palette.Void, 110), Palette.WithAlpha(Palette.Void, 0) },
                Positions = new[] { 0f, 0.45f, 0.75f, 1f },
            };
            graphics.FillRectangle(leftShadowBrush, 0f, 0f, leftShadowW, size.Height);
        }

        // Top shadow bar for title + option bar
        int topBar = S(110);
        using (var topShadowBrush = new LinearGradientBrush(new RectangleF(0, -1, size.Width, topBar + 2), Color.FromArgb(170, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), LinearGradientMode.Vertical))
            graphics.FillRectangle(topShadowBrush, 0, 0, size.Width, topBar);

        // Bottom shadow strip
        float bottomShadowH = size.Height * 0.38f;
        // The bottom shadow covers the lowest 38 % of the window and darkens toward the bottom
        // edge.
        using (var bottomShadowBrush = new LinearGradientBrush(new RectangleF(0, size.Height - bottomShadowH - 1, size.Width, bottomShadowH + 2), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(215, 2, 1, 3), LinearGradientMode.Vertical))
            graphics.FillRectangle(bottomShadowBrush, 0f, size.Height - bottomShadowH, size.Width, bottomShadowH);

        // Corner vignette
        using (var path = new GraphicsPath())
        {
            // The ellipse extends past every edge, so the vignette's dark surround mostly falls
            // outside the window and darkens only the corners.
            path.AddEllipse(-size.Width * 0.25f, -size.Height * 0.35f, size.Width * 1.5f, size.Height * 1.7f);
            using var vignette = new PathGradientBrush(path)
            {
                CenterColor = Color.FromArgb(0, 0, 0, 0),
                SurroundColors = new[] { Color.FromArgb(150, 0, 0, 0) },
                FocusScales = new PointF(0.55f, 0.5f),
            };
            graphics.FillRectangle(vignette, full);
        }

        // The glow is drawn before the logo, so the logo sits on top of it.
        Rectangle logo = LogoRect();
        // Glow under the logo
        ThemeDraw.Glow(
            graphics,
            RectangleF.Inflate(logo, S(40), S(10)),
            Palette.Ember.WithAlpha(34));
        Art.DrawHighQuality(graphics, Art.Logo, logo);

        // Title strip with the version and realm next to it
        var titleBox = new RectangleF(S(18), 0, S(400), S(36));
        // The version and realm host follow the spaced title, 14 pixels after its measured width.
        ThemeDraw.DrawSpaced(graphics, "FENSAREN LAUNCHER", Fonts.TitleStrip, titleBox, Palette.GoldYellow, Palette.DarkGold, 0.22f, ContentAlignment.MiddleLeft, Sf(1.5f));
        float titleW = ThemeDraw.MeasureSpaced("FENSAREN LAUNCHER", Fonts.TitleStrip, 0.22f).Width;
        string meta = LauncherInfo.Version + "   ◆   " + _api.Host;
        ThemeDraw.DrawText(
            graphics, meta, Fonts.Small,
            new Rectangle(S(18) + (int)titleW + S(14), 0, S(500), S(36)), Palette.DarkGrayGold,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter,
            UiScale, true);

        // One thin gold line around the client
        ThemeDraw.Frame(graphics, full, UiScale * 1.2f, Palette.DarkGold);
        // The caller owns the bitmap and disposes it when it is replaced.
        return backdrop;
    }

    // ------------------------------------------------------------------ state

    private void RefreshUi()
    {
        // The name is drawn as the emphasis after the "Signed in as " prefix.
        _signedIn.Text = _signedInAs == null ? "Not signed in" : "Signed in as ";
        _signedIn.Emphasis = _signedInAs;
        _signedIn.ForeColor = _signedInAs == null ? Palette.DarkGrayGold : Palette.Beige;

        // Every input is disabled while a job runs, and the folder box becomes read-only.
        _signIn.Enabled = !_busy && _signedInAs == null;
        _signOut.Enabled = !_busy && _signedInAs != null;
        _browse.Enabled = !_busy;
        _folderBox.Inner.ReadOnly = _busy;
        _pickZip.Enabled = !_busy;
        _region.Enabled = !_busy;
        _installButton.Enabled = !_busy;
        _restartAdmin.Enabled = !_busy;

        // One job at a time, and only with enough rights for the game folder
        _play.Enabled = !_busy && !_adminNeeded;
        // Busy changes the button's look; Ready (below) arms it only when a click would start Play
        // right away.
        _play.Busy = _busy;
        // Armed only when Play would start right now (usable folder + signed in)
        _play.Ready = !_busy && !_adminNeeded && _folderOk && _signedInAs != null;
        // Only the idle caption is set here. While busy, SetBusy, TrackStage and ShowDownload own
        // the caption.
        if (!_busy)
        {
            _play.Caption = "PLAY";
            _progress.Indeterminate = false;
        }

        // Hover help with the real folder while the box shows it compacted
        _tips.SetToolTip(_folderBox.Inner, _folderBox.IsCompacted ? _folderBox.Text : null);
        // ApplyStatus runs on every refresh, so the idle status follows any state change.
        ApplyStatus();

        // Before the constructor sets LayoutReady, RefreshUi only updates properties.
        if (LayoutReady)
        {
            LayoutUi();
            Invalidate(invalidateChildren: true);
        }
    }

    /// <summary>The status a job leaves behind when it succeeds.</summary>
    private (string Text, StatusKind Kind)? _finalStatus;

    /// <summary>
    /// The last status + detail actually applied to the controls: unchanged values are not applied again.
    /// </summary>
    private (string Text, StatusKind Kind, string Detail)? _statusShown;

    /// <summary>Status text with its detail (e.g. the download size) directly above the bar.</summary>
    private void ApplyStatus()
    {
        (string text, StatusKind kind) = _statusOverride ?? IdleStatus();
        // The idle status never shows a detail, even one left in _detail.
        string detail = _statusOverride == null ? string.Empty : _detail;
        // Equal values return early, which avoids relayout and flicker when the same status is set
        // again.
        if (_statusShown is { } shown && shown.Text == text && shown.Kind == kind && shown.Detail == detail)
            return;
        _statusShown = (text, kind, detail);

        _status.Text = text;
        _status.ForeColor = kind switch
        {
            StatusKind.Error => Palette.Error,
            StatusKind.Good => Palette.GoldYellow,
            StatusKind.Muted => Palette.Beige,
            _ => Palette.White,
        };
        _statusDetail.Text = detail;
        // Hover help when the text may be cut off
        _tips.SetToolTip(_status, text.Length > 90 || detail.Length > 0 ? text : null);
        if (LayoutReady)
        {
            LayoutStatus();
            _status.Invalidate();
            _statusDetail.Invalidate();
        }
    }

    /// <summary>
    /// The setup banner's text; internal, so code outside this class can read it.
    /// </summary>
    internal const string SetupBannerText = "FENSAREN is not installed. Run setup to add the shortcuts and automatic updates.";

    /// <summary>
    /// The checks run in priority order: busy, then admin rights, then folder, then sign-in. A
    /// missing folder therefore hides the sign-in hint.
    /// </summary>
    private (string text, StatusKind kind) IdleStatus()
    {
        if (_busy)
            return ("Working...", StatusKind.Info);
        if (_adminNeeded)
            return (AdminStatus, StatusKind.Muted);
        if (!_folderOk)
            return ("Choose your Diablo II: Resurrected folder on the left.", StatusKind.Error);
        return _signedInAs == null
            ? ("Not signed in – Play will open your browser to sign in.", StatusKind.Info)
            : ("Ready. Press Play to enter the realm.", StatusKind.Good);
    }

    private void SetStatus(string text, StatusKind kind, string? detail = null)
    {
        // A call from a worker thread is posted to the UI thread and returns here. It is dropped
        // when the window has no handle.
        if (OnWorkerThread(() => SetStatus(text, kind, detail)))
            return;
        // An explicit status replaces the idle status until a new job or a user folder change
        // clears it.
        _statusOverride = (text, kind);
        _detail = detail ?? string.Empty;
        ApplyStatus();
    }

    /// <summary>The folder box's path as a full path, or null when it is empty or not a valid path.</summary>
    private string? CurrentRoot()
    {
        // Null for empty or unparsable text, so callers can fall back to a generic wording.
        string text = _folderBox.Text.Trim();
        if (text.Length == 0)
            return null;
        try
        {
            return Path.GetFullPath(text);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    // ------------------------------------------------------------------ events

    private void WireEvents()
    {
        // The handlers are async lambdas; every awaited job catches its expected failures itself.
        Shown += async (_, _) => await OnShownAsync();
        FormClosing += OnFormClosing;

        _minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        // A resize that minimizes or restores the window updates whether the play button stands
        // still.
        Resize += (_, _) => { UpdatePlayStill(); };
        _closeWindow.Click += (_, _) => Close();
        _options.Click += async (_, _) => await ShowOptionsAsync();
        _logButton.Click += (_, _) => { _logOpen = !_logOpen; RefreshUi(); };

        _browse.Click += (_, _) => Browse();
        // Leaving the box or pressing Enter checks the typed folder as a user choice, which saves
        // it when it is valid and confirmed. Both are ignored while busy.
        _folderBox.Inner.Leave += (_, _) => { if (!_busy) FolderChanged(_folderBox.Text, fromUser: true); };
        _folderBox.Inner.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
            {
                // The Enter key press is suppressed after the check, so the text box does not
                // beep.
                e.SuppressKeyPress = true;
                if (!_busy)
                    FolderChanged(_folderBox.Text, fromUser: true);
            }
        };

        _signIn.Click += async (_, _) => await SignInAsync();
        _signOut.Click += async (_, _) => await SignOutAsync();
        // The page is resolved against the realm base as a relative URI, so its path depends on
        // whether that base ends with a slash.
        _createAccount.Click += (_, _) => Try(() => ShellOpen.WebPage(new Uri(_api, "register")));
        _play.Click += async (_, _) => await PlayAsync();
        _pickZip.Click += async (_, _) => await PickLoaderZipAsync();
        _loaderLink.Click += (_, _) => Try(() => ShellOpen.WebPage(new Uri("https://d2rloader.net")));
        _openLogs.Click += (_, _) => OpenLogsFolder();
        _restartAdmin.Click += (_, _) => RestartAsAdministrator();
        _region.SelectedIndexChanged += (_, _) =>
        {
            // Choosing Automatic saves a null RegionId; an unchanged choice writes nothing.
            if (_region.SelectedItem is RegionItem item && !string.Equals(item.Id, _settings.RegionId, StringComparison.Ordinal))
                SaveSettings(_settings with { RegionId = item.Id });
        };
        _installButton.Click += (_, _) => RunSetup();
        // Timer checks pass idle true and log only when something happens. The timer is enabled by
        // CheckForUpdateAsync.
        _updateTimer.Tick += async (_, _) => await CheckForUpdateAsync(idle: true);
    }

    /// <summary>Stores the settings; a failure to save is logged and shown.</summary>
    private void SaveSettings(LauncherSettings settings)
    {
        // The in-memory settings change first, so the window keeps the new values for this session
        // even if writing the file fails.
        _settings = settings;
        if (_preview)
            return;
        try
        {
            _settingsStore.Save(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LauncherRefusalException)
        {
            Log("The settings could not be saved: " + ex.Message, error: true);
            SetStatus("The settings could not be saved: " + ex.Message, StatusKind.Error);
        }
    }

    /// <summary>
    /// Calls from background work are handed over to the UI thread. True when the call was handed over and the caller
    /// must stop here.
    /// </summary>
    private bool OnWorkerThread(Action again)
    {
        // Returns true even when the handle is gone: the call is dropped rather than run on the
        // wrong thread.
        if (!InvokeRequired)
            return false;
        if (!IsDisposed && IsHandleCreated)
            BeginInvoke(again);
        return true;
    }

    /// <summary>Writes a line to the log box and the daily log file.</summary>
    private void Log(string line, bool error = false)
    {
        if (IsDisposed || OnWorkerThread(() => Log(line, error)))
            return;
        // Lines starting with REFUSED or ERROR, or containing ": REFUSED", are colored as errors
        // even if the caller did not say so.
        error |= line.StartsWith("REFUSED", StringComparison.Ordinal) || line.StartsWith("ERROR", StringComparison.Ordinal) || line.Contains(": REFUSED", StringComparison.Ordinal);

        // The caret moves to the end before coloring, so each append gets its own color: gray
        // time, then the line.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionLength = 0;
        _log.SelectionColor = Palette.DarkGrayGold;
        _log.AppendText(DateTime.Now.ToString("HH:mm:ss  ", CultureInfo.InvariantCulture));
        _log.SelectionColor = error ? Palette.Error : Palette.Beige;
        _log.AppendText(line + Environment.NewLine);
        _log.SelectionColor = Palette.Beige;
        _log.ScrollToCaret();

        // Preview lines stay in the box and never reach the log file.
        if (_preview)
            return;
        try
        {
            Directory.CreateDirectory(LauncherPaths.LogsFolder);
            // One file per local day, named launcher- plus the date in yyyyMMdd form. Error lines
            // carry "! " after the time.
            string file = Path.Combine(LauncherPaths.LogsFolder, "launcher-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
            File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + (error ? "! " : "  ") + line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without a log file the lines still appear in the box.
        }
    }

    /// <summary>Runs an action; its failure message is logged and shown.</summary>
    private void Try(Action action)
    {
        try
        {
            // Only IO, access, argument and Win32 failures are caught and shown; other exceptions
            // propagate to the caller.
            action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            Log(ex.Message, error: true);
            SetStatus(ex.Message, StatusKind.Error);
        }
    }

    /// <summary>A broken saved API base falls back to the default one.</summary>
    private static Uri SafeApiBase(LauncherSettings settings)
    {
        try
        {
            // A null command line means only the saved settings and the defaults decide the realm.
            return LauncherChoices.ApiBase(commandLine: null, settings);
        }
        catch (LauncherRefusalException)
        {
            return LauncherInfo.DefaultApiBase;
        }
    }

    /// <summary>Closing during an update or while the game runs.</summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Closing during the update: a user close waits for the update to settle; any other close stops the
        // new launcher if it has not started yet and rolls back.
        SwapWait? swap = _swapWait;
        // A user close during an update wait is postponed, and the window closes once the update
        // settles. Any other close reason resolves the wait here: a new launcher that has not yet
        // signaled its start is stopped and the old file is rolled back.
        if (swap != null)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                _closeAfterUpdate = true;
                SetStatus("Finishing the update; this window closes by itself in a moment.", StatusKind.Info);
                return;
            }

            swap.ResolvedByClose = true;
            _swapWait = null;
            // WaitOne(0) tests the started signal without blocking the close.
            if (!swap.Started.WaitOne(0))
            {
                StopNewLauncher(swap.Process);
                RollBackFailedUpdate(swap.Exe, swap.Offer, SelfUpdateSwap.OldPath(swap.Exe));
            }
        }

        // While the game runs, a user close asks first, and a No keeps the window open. Other
        // close reasons skip the question.
        if (_playing && e.CloseReason == CloseReason.UserClosing
            && ThemedMessageBox.Show(this,
                "The game is still running. Close the launcher anyway?\n\nThe game keeps running, but the launcher can then not remove the game's sign-in file when it ends (the next Play replaces it).",
                "The game is running", true, true, "Yes", "No", false) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        // Cancelling stops every running job and background request that holds the token.
        _closing.Cancel();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The HTTP client, the token source, the timer, the tooltip and the cached backdrop
            // are owned by this window and freed with it.
            _http.Dispose();
            _closing.Dispose();
            _updateTimer.Dispose();
            _tips.Dispose();
            _backdrop?.Dispose();
        }
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------------ preview

    /// <summary>Puts the window into a given state for screenshots.</summary>
    internal void ApplyPreview(Preview p)
    {
        _signedInAs = p.SignedInAs;
        _folderBox.Text = p.Folder;
        // Only the Bad kind counts as an unusable folder; Hint still arms Play.
        _folderOk = p.FolderKind != (int)FolderKind.Bad;
        SetFolderStatus(p.FolderStatus, (FolderKind)p.FolderKind);
        _showLoaderHint = p.LoaderHint;
        _adminNeeded = p.AdminNeeded;
        _showInstall = p.SetupBanner;
        _logOpen = p.LogOpen;
        _widescreenState = p.Widescreen;

        var items = new List<object> { new RegionItem(null, AutomaticRegion, null) };
        items.AddRange(p.Regions.Select(r => new RegionItem(r.Id, r.Text, r.Available)));
        _region.SetItems(items);
        // A null SelectedRegion matches the Automatic item, whose Id is also null.
        _region.SelectedItem = items.Cast<RegionItem>().FirstOrDefault(i => i.Id == p.SelectedRegion) ?? items[0];

        foreach ((string line, bool error) in p.LogLines)
            Log(line, error);

        // _busy is set directly, not through SetBusy, so the preview's caption and bar are not
        // replaced by SetBusy's.
        _busy = p.Busy;
        _statusOverride = p.Status != null
            ? (FriendlyStatus(p.Status), p.StatusError ? StatusKind.Error : StatusKind.Info)
            : null;
        _detail = p.StatusDetail ?? string.Empty;
        RefreshUi();
        // The busy caption and bar are applied after RefreshUi, which sets only the idle caption.
        if (p.Busy)
        {
            _play.Caption = p.Caption;
            _progress.Indeterminate = !p.Fraction.HasValue;
            _progress.Value = p.Fraction.GetValueOrDefault();
            _progress.Phase = p.IndeterminatePhase;
        }
        _play.ForcedGlow = p.PlayGlow;
    }

    /// <summary>
    /// Exposes the log box and its open flag for preview rendering.
    /// </summary>
    internal (RichTextBox Log, bool Open) PreviewLog => (_log, _logOpen);

    internal OptionsModel PreviewOptions() => OptionsNow(false);

    /// <summary>The update process this window waits for.</summary>
    private sealed class SwapWait
    {
        /// <summary>
        /// The exe path, the offer, the started process and its start signal are kept together so
        /// that a close can still roll back the update.
        /// </summary>
        public SwapWait(string exe, UpdateOffer offer, Process process, EventWaitHandle started)
        {
            Exe = exe;
            Offer = offer;
            Process = process;
            Started = started;
        }

        public string Exe { get; }
        public UpdateOffer Offer { get; }
        public Process Process { get; }
        public EventWaitHandle Started { get; }
        /// <summary>
        /// Set when a window close, rather than the update itself, ended the wait.
        /// </summary>
        public bool ResolvedByClose { get; set; }
    }

    /// <summary>One entry of the region list; a null <see cref="Id"/> is the automatic choice.</summary>
    private sealed record RegionItem(string? Id, string Text, bool? Available) : IMarkedItem
    {
        /// <summary>
        /// An unknown availability counts as offline, and the Automatic entry is always marked
        /// gold.
        /// </summary>
        public Color? Marker => Id == null
            ? Palette.GoldYellow
            : Available.GetValueOrDefault() ? Palette.Molten : Palette.Disabled;

        public string Note => Id == null
            ? "all online regions"
            : Available.GetValueOrDefault() ? "online" : "offline";

        public override string ToString() => Text;
    }

    /// <summary>A window state for screenshots (see <see cref="ApplyPreview"/>).</summary>
    internal sealed record Preview
    {
        public string? SignedInAs { get; init; }
        public string Folder { get; init; } = "";
        public string FolderStatus { get; init; } = "";
        /// <summary>
        /// Stored as an int and cast to the private FolderKind enum by ApplyPreview.
        /// </summary>
        public int FolderKind { get; init; }
        public bool LoaderHint { get; init; }
        public bool AdminNeeded { get; init; }
        public bool Busy { get; init; }
        public string Caption { get; init; } = "PLAY";
        /// <summary>
        /// A null fraction shows an indeterminate bar in the preview.
        /// </summary>
        public double? Fraction { get; init; }
        public float IndeterminatePhase { get; init; } = 0.6f;
        public string? Status { get; init; }
        public string? StatusDetail { get; init; }
        public bool StatusError { get; init; }
        public bool SetupBanner { get; init; }
        public IReadOnlyList<(string Id, string Text, bool Available)> Regions { get; init; } = Array.Empty<(string, string, bool)>();
        public string? SelectedRegion { get; init; }
        public IReadOnlyList<(string Line, bool Error)> LogLines { get; init; } = Array.Empty<(string, bool)>();
        public bool LogOpen { get; init; }
        public float PlayGlow { get; init; } = 0.3f;
        public WidescreenToggleState? Widescreen { get; init; }
    }

    /// <summary>
    /// Good, Hint and Bad set the folder status colors; only Bad marks the folder as unusable.
    /// </summary>
    private enum FolderKind { Good, Hint, Bad }

    /// <summary>
    /// Muted is used for the admin status; Info is the default white.
    /// </summary>
    private enum StatusKind { Info, Good, Error, Muted }
}
