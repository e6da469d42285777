/*
 * Shows the Options dialog for one OptionsModel snapshot and reports the player's choices back to
 * the caller. Apply pushes a model into the controls, and while it sets the widescreen checkbox
 * the _updating flag stops WidescreenChanged from firing. LayoutUi stacks the sections from top to
 * bottom and then resizes the dialog to fit its content. Verify, confirmed Re-download and Sign
 * out store ChosenAction and close the dialog with OK. The widescreen box, Open game folder and
 * Open launcher logs raise events and leave the dialog open.
 */
using System.Drawing;
using FENSAREN.Launcher.App.Theme;
using FENSAREN.Launcher.Install;

namespace FENSAREN.Launcher.App;

/// <summary>
/// What the Options dialog renders, built from what the launcher already knows so
/// the dialog stays a pure function of its inputs.
/// </summary>
internal sealed record OptionsModel
{
    /// <summary>Whether the player wants the Widescreen / ultrawide fix; on by default.</summary>
    public bool WidescreenFix { get; init; } = true;

    /// <summary>The Widescreen / ultrawide fix's current state under the realm policy.</summary>
    public WidescreenToggleState? Widescreen { get; init; }

    /// <summary>True while the realm policy is being read.</summary>
    public bool Checking { get; init; }

    /// <summary>Who is signed in, or null when nobody is.</summary>
    public string? SignedInAs { get; init; }

    /// <summary>True while the launcher is busy with other work.</summary>
    public bool Busy { get; init; }

    /// <summary>True when a FENSAREN game folder is known.</summary>
    public bool HasFolder { get; init; }

    /// <summary>The launcher's own build version.</summary>
    public string LauncherVersion { get; init; } = "";

    /// <summary>The realm's host name, empty when it is not known.</summary>
    public string Realm { get; init; } = "";
}

/// <summary>
/// Options: the optional FENSAREN features, the file repairs, the account and the
/// versions on one page. "Re-download files" writes every FENSAREN file again and
/// needs the game closed, so it asks first; the rest act immediately. State
/// is the caller's: the dialog reports what was chosen and lets the caller act.
/// </summary>
internal sealed class OptionsForm : ThemedDialog
{
    /// <summary>The note shown while the realm requires the widescreen fix.</summary>
    public const string LockedNote = "Required by the realm this season; optional from a later FENSAREN update.";

    /// <summary>The re-download confirmation.</summary>
    public const string RedownloadQuestion =
        "Re-download every FENSAREN file (and D2RLoader if needed)?\n\n" +
        "This takes a moment and needs the game closed. Your characters and settings are not touched.";

    /// <summary>
    /// Holds the model from the constructor, replaced by every later Apply call.
    /// </summary>
    private OptionsModel _model;

    private readonly ThemedHeader _graphicsHeader = new() { Text = "Graphics" };
    /// <summary>
    /// The TabIndex values 0 to 6 run down the page in order: checkbox, Verify, Re-download, the
    /// two links, Sign out, Close.
    /// </summary>
    private readonly ThemedCheckBox _widescreen = new()
    {
        Text = "Widescreen / ultrawide fix",
        Badge = "BETA",
        TabIndex = 0,
        AccessibleName = "Widescreen / ultrawide fix (Beta)",
    };
    /// <summary>
    /// Apply sets this note's text, colour and Locked flag from the widescreen state.
    /// </summary>
    private readonly ThemedLabel _widescreenNote = new();

    private readonly ThemedHeader _filesHeader = new() { Text = "Files" };
    private readonly ThemedButton _verify = new() { Text = "Verify files", TabIndex = 1 };
    private readonly ThemedButton _repair = new() { Text = "Re-download files", TabIndex = 2 };
    private readonly ThemedButton _openFolder = new()
    { Text = "Open game folder", Look = ButtonLook.Link, TabIndex = 3 };
    private readonly ThemedButton _openLogs = new()
    { Text = "Open launcher logs", Look = ButtonLook.Link, TabIndex = 4 };
    private readonly ThemedLabel _filesNote = new()
    {
        Text = "Verify files checks D2RLoader and every FENSAREN file against the realm's signed list. " +
               "Re-download files fetches and writes them all again.",
        ForeColor = Palette.DarkGrayGold,
    };

    private readonly ThemedHeader _accountHeader = new() { Text = "Account" };
    /// <summary>
    /// Apply gives this label a plain prefix as Text and the signed-in name as Emphasis, drawn in
    /// EmphasisFont.
    /// </summary>
    private readonly ThemedLabel _account = new() { SingleLine = true, Align = ContentAlignment.MiddleLeft };
    private readonly ThemedButton _signOut = new() { Text = "Sign out", TabIndex = 5 };

    private readonly ThemedHeader _aboutHeader = new() { Text = "About" };
    private readonly ThemedLabel _about = new() { ForeColor = Palette.Beige };

    /// <summary>
    /// Close carries DialogResult.Cancel, so leaving through it does not change ChosenAction.
    /// </summary>
    private readonly ThemedButton _close = new()
    { Text = "Close", TabIndex = 6, DialogResult = DialogResult.Cancel };

    /// <summary>
    /// Logical height reported by LogicalSize; starts at 600 and is replaced by the content height
    /// that LayoutUi measures.
    /// </summary>
    private int _logicalHeight = 600;
    /// <summary>
    /// True only while Apply sets controls, so changes made by code are not reported as player
    /// choices.
    /// </summary>
    private bool _updating;

    /// <summary>Raised when the player ticks or unticks the Widescreen / ultrawide fix box.</summary>
    public event Action<bool>? WidescreenChanged;

    /// <summary>Raised when the player clicks Open game folder.</summary>
    public event Action? OpenGameFolder;

    /// <summary>Raised when the player clicks Open launcher logs.</summary>
    public event Action? OpenLogs;

    /// <summary>The action the player chose to run.</summary>
    public OptionsAction ChosenAction { get; private set; }

    /// <param name="model">What the page shows.</param>
    public OptionsForm(OptionsModel model) : base("Options")
    {
        _model = model;
        // Every control is added once here; after that, Apply only changes text and enabled state.
        Controls.AddRange(new Control[]
        {
            _graphicsHeader, _widescreen, _widescreenNote,
            _filesHeader, _verify, _repair, _openFolder, _openLogs, _filesNote,
            _accountHeader, _account, _signOut, _aboutHeader, _about,
            _close,
        });

        _widescreen.CheckedChanged += (_, _) =>
        {
            // Skips the event when Apply is setting Checked, so the caller hears only real clicks.
            if (!_updating)
            {
                WidescreenChanged?.Invoke(_widescreen.Checked);
            }
        };
        _verify.Click += (_, _) => Choose(OptionsAction.Verify);
        // Re-download asks first, with No as the default. Only Yes records Repair and closes; No
        // leaves the dialog open with nothing chosen.
        _repair.Click += (_, _) =>
        {
            if (ThemedMessageBox.Show(this, RedownloadQuestion, "Re-download files",
                    yesNo: true, defaultNo: true, yesText: "Re-download") == DialogResult.Yes)
            {
                Choose(OptionsAction.Repair);
            }
        };
        // These links raise events and leave the dialog open; ChosenAction stays as it was.
        _openFolder.Click += (_, _) => OpenGameFolder?.Invoke();
        _openLogs.Click += (_, _) => OpenLogs?.Invoke();
        _signOut.Click += (_, _) => Choose(OptionsAction.SignOut);

        // Both Esc and Enter go to Close, so either key ends the dialog with a Cancel result.
        CancelButton = _close;
        AcceptButton = _close;
        // Apply runs before LayoutReady is set, so its own layout step is skipped here and layout
        // is left to the calls that follow.
        Apply(model);
        LayoutReady = true;
        SetScale(UiScale);
        SizeToLogical();
    }

    /// <inheritdoc />
    protected override Size LogicalSize => new(600, _logicalHeight);

    /// <summary>Reflects new data; setting the checkbox here raises no WidescreenChanged.</summary>
    public void Apply(OptionsModel model)
    {
        _model = model;
        // Set before the switch and cleared in finally, so the flag cannot stay stuck on if a
        // setter throws.
        _updating = true;
        try
        {
            switch (model.Widescreen)
            {
                // When the realm requires the fix, the box is forced on and disabled whatever
                // WidescreenFix says.
                case WidescreenToggleState.LockedRequiredByRealm:
                    _widescreen.Checked = true;
                    _widescreen.Enabled = false;
                    _widescreenNote.Text = LockedNote;
                    _widescreenNote.ForeColor = Palette.GoldYellow;
                    _widescreenNote.Locked = true;
                    break;
                case WidescreenToggleState.Available:
                    // Only this state and the default case let the player change the box.
                    _widescreen.Checked = model.WidescreenFix;
                    _widescreen.Enabled = true;
                    _widescreenNote.Text = "Widens the view for 21:9 and 32:9 screens. " +
                                           "Your choice applies at the next Play or Re-download files.";
                    _widescreenNote.ForeColor = Palette.Beige;
                    _widescreenNote.Locked = false;
                    break;
                // The stored preference is shown but cannot be changed, because the feature is not
                // in the current update.
                case WidescreenToggleState.NotInstalled:
                    _widescreen.Checked = model.WidescreenFix;
                    _widescreen.Enabled = false;
                    _widescreenNote.Text = "Not part of the current FENSAREN update.";
                    _widescreenNote.ForeColor = Palette.DarkGrayGold;
                    _widescreenNote.Locked = false;
                    break;
                // Also covers a null Widescreen, when no policy is known yet. The box stays
                // editable and the note depends on Checking.
                default:
                    _widescreen.Checked = model.WidescreenFix;
                    _widescreen.Enabled = true;
                    _widescreenNote.Locked = false;
                    _widescreenNote.Text = model.Checking
                        ? "Checking with the realm whether this can be switched off..."
                        : "Sign in to see whether the realm lets you switch it off. " +
                          "Your choice is kept and applies when it can.";
                    _widescreenNote.ForeColor = Palette.DarkGrayGold;
                    break;
            }
        }
        finally
        {
            _updating = false;
        }

        // Verify and Re-download need a known folder and an idle launcher. Opening the folder
        // needs only the folder and works while busy.
        _verify.Enabled = !model.Busy && model.HasFolder;
        _repair.Enabled = !model.Busy && model.HasFolder;
        _openFolder.Enabled = model.HasFolder;
        // Sign out needs a signed-in player and an idle launcher.
        _signOut.Enabled = !model.Busy && model.SignedInAs is not null;

        // When nobody is signed in, Emphasis becomes null and the label shows only "Not signed
        // in".
        _account.Text = model.SignedInAs is null ? "Not signed in" : "Signed in as ";
        _account.Emphasis = model.SignedInAs;
        _account.ForeColor = model.SignedInAs is null ? Palette.DarkGrayGold : Palette.Beige;

        // Two lines; an empty Realm leaves the second line as just the label.
        _about.Text = $"FENSAREN launcher {model.LauncherVersion}\nRealm  {model.Realm}";

        // Texts may have changed length, so layout runs again and heights are remeasured, but only
        // once the constructor has finished.
        if (LayoutReady)
        {
            LayoutUi();
            Invalidate(true);
        }
    }

    /// <summary>
    /// Shared by Verify, Repair and Sign out: records the action, marks the result OK and closes.
    /// </summary>
    private void Choose(OptionsAction action)
    {
        ChosenAction = action;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <inheritdoc />
    protected override void LayoutUi()
    {
        // Fonts are set before any PreferredHeight or PreferredWidth call below, because those
        // measurements depend on them.
        base.LayoutUi();
        foreach (var header in new[] { _graphicsHeader, _filesHeader, _accountHeader, _aboutHeader })
        {
            header.Font = Fonts.Header;
        }

        foreach (var button in new[] { _verify, _repair, _signOut, _close })
        {
            button.Font = Fonts.Button;
        }

        _openFolder.Font = Fonts.Body;
        _openLogs.Font = Fonts.Body;
        _widescreen.Font = Fonts.Option;
        _widescreen.BadgeFont = Fonts.Badge;
        _widescreenNote.Font = Fonts.Body;
        _filesNote.Font = Fonts.Small;
        _account.Font = Fonts.Body;
        _account.EmphasisFont = Fonts.BodyBold;
        _about.Font = Fonts.Body;

        // The y value moves down section by section; each control's height plus a fixed gap sets
        // where the next one starts.
        var left = S(40f);
        var width = ClientSize.Width - 2 * left;
        var y = S(80f);
        var gap = S(12f);
        var headerHeight = S(26f);
        var buttonHeight = S(36f);
        // The first button takes the rounded-down half and the second gets the rest. For example,
        // width 521 and gap 12 give Verify 254 and Re-download 255.
        var halfWidth = (width - gap) / 2;

        _graphicsHeader.SetBounds(left, y, width, headerHeight);
        y += headerHeight + S(14f);
        var toggleHeight = _widescreen.PreferredHeight(width);
        _widescreen.SetBounds(left, y, width, toggleHeight);
        y += toggleHeight + S(4f);
        var noteIndent = S(28f);
        // Keeps the note at least two lines tall, so a one-line note such as the not-installed
        // text still reserves the room of the longer ones.
        var noteHeight = Math.Max(_widescreenNote.PreferredHeight(width - noteIndent),
            2 * _widescreenNote.LineHeight() + S(2f));
        _widescreenNote.SetBounds(left + noteIndent, y, width - noteIndent, noteHeight);
        y += noteHeight + S(24f);

        _filesHeader.SetBounds(left, y, width, headerHeight);
        y += headerHeight + S(14f);
        _verify.SetBounds(left, y, halfWidth, buttonHeight);
        _repair.SetBounds(left + halfWidth + gap, y, width - halfWidth - gap, buttonHeight);
        y += buttonHeight + S(8f);
        var linkHeight = S(26f);
        _openFolder.SetBounds(left, y, _openFolder.PreferredWidth(), linkHeight);
        // Open logs is placed just right of Open game folder, each as wide as its own text.
        _openLogs.SetBounds(_openFolder.Right + S(28f), y, _openLogs.PreferredWidth(), linkHeight);
        y += linkHeight + S(8f);
        var notesHeight = _filesNote.PreferredHeight(width);
        _filesNote.SetBounds(left, y, width, notesHeight);
        y += notesHeight + S(24f);

        _accountHeader.SetBounds(left, y, width, headerHeight);
        y += headerHeight + S(14f);
        // Sign out is right-aligned and at least S(130) wide, and the account label fills the
        // width left of it minus the gap.
        var signOutWidth = Math.Max(S(130f), _signOut.PreferredWidth());
        _signOut.SetBounds(left + width - signOutWidth, y, signOutWidth, buttonHeight);
        _account.SetBounds(left, y, width - signOutWidth - gap, buttonHeight);
        y += buttonHeight + S(24f);

        _aboutHeader.SetBounds(left, y, width, headerHeight);
        y += headerHeight + S(12f);
        var aboutHeight = _about.PreferredHeight(width);
        _about.SetBounds(left, y, width, aboutHeight);
        y += aboutHeight + S(24f);

        // Close is right-aligned with the same minimum width as Sign out.
        var closeWidth = Math.Max(S(130f), _close.PreferredWidth());
        _close.SetBounds(left + width - closeWidth, y, closeWidth, buttonHeight);
        y += buttonHeight + S(30f);

        // The y value is in scaled pixels, so dividing by UiScale gives logical units. For
        // example, y 900 at scale 1.5 gives 600, and y 901 rounds up to 601.
        var desired = (int)Math.Ceiling(y / UiScale);
        // The size changes only when the height differs, so once the content height has settled,
        // further layouts leave the dialog size as it is.
        if (desired != _logicalHeight)
        {
            _logicalHeight = desired;
            ClientSize = new Size(ClientSize.Width, S(_logicalHeight));
        }
    }
}
