namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// Themed modal dialog — the FENSAREN-face replacement for the stock <see cref="MessageBox"/>. Built on
/// <see cref="ThemedDialog"/> (the same frosted-panel skin as the launcher).
/// Keeps a MessageBox-shaped static facade (<see cref="Show"/>) so call sites read the same.
/// </summary>
internal sealed class ThemedMessageBox : ThemedDialog
{
    private readonly ThemedLabel _message;
    private readonly ThemedButton _yes;
    private readonly ThemedButton? _no;
    /// <summary>
    /// This is only a starting value. LayoutUi replaces it with the height the message needs.
    /// </summary>
    private int _logicalHeight = 240;

    private ThemedMessageBox(string title, string message, bool yesNo, bool defaultNo,
                             string yesText, string noText, bool error) : base(title)
    {
        _message = new ThemedLabel
        {
            Text = message,
            ForeColor = error ? Palette.Error : Palette.White,
        };
        _yes = new ThemedButton { Text = yesText, DialogResult = yesNo ? DialogResult.Yes : DialogResult.OK,
                                  Look = ButtonLook.Accent };
        Controls.Add(_message);
        Controls.Add(_yes);
        if (yesNo)
        {
            _no = new ThemedButton { Text = noText, DialogResult = DialogResult.No };
            Controls.Add(_no);
        }

        // With defaultNo and a No button, Enter picks No. Otherwise Enter picks the first button.
        AcceptButton = defaultNo && _no is not null ? _no : _yes;
        // Escape maps to No, or to the only button when there is just one.
        CancelButton = _no ?? _yes;

        // The affirmative button comes first in tab order.
        _yes.TabIndex = 1;
        if (_no is not null) _no.TabIndex = 2;

        // The flag is set once the controls exist, so the SetScale call can run LayoutUi safely.
        LayoutReady = true;
        SetScale(UiScale);
        SizeToLogical();
        // Focus is moved on Shown because the form must be visible before a child can take focus.
        Shown += (_, _) => (defaultNo && _no is not null ? _no : _yes).Focus();
    }

    protected override Size LogicalSize => new(540, _logicalHeight);

    /// <summary>Builds a fresh, unshown instance for previews. The MessageBox call sites all go through Show.</summary>
    internal static ThemedMessageBox CreatePreview(string message, string title, bool yesNo,
                                                   string yesText, string noText, bool error = false)
        => new(title, message, yesNo, defaultNo: true, yesText, noText, error);

    /// <summary>Modal show with a MessageBox-shaped signature. A single-button box turns the default
    /// "Yes" caption into "OK". A null owner yields a window centered on the screen and shown in the
    /// taskbar.</summary>
    public static DialogResult Show(IWin32Window? owner, string message, string title,
                                    bool yesNo = false, bool defaultNo = false,
                                    string yesText = "Yes", string noText = "No", bool error = false)
    {
        using ThemedMessageBox box = new(title, message, yesNo, defaultNo,
            yesNo ? yesText : yesText == "Yes" ? "OK" : yesText, noText, error);

        if (owner is null)
        {
            // With no owner there is no parent to center on or taskbar entry to share.
            box.StartPosition = FormStartPosition.CenterScreen;
            box.ShowInTaskbar = true;
        }

        return box.ShowDialog(owner);
    }

    protected override void LayoutUi()
    {
        base.LayoutUi();
        _message.Font = Fonts.Body;
        foreach (var control in (IEnumerable<ThemedButton?>)[_yes, _no])
            if (control is not null) control.Font = Fonts.Button;

        var innerW = ClientSize.Width - S(80);
        var height = Math.Max(S(40), _message.PreferredHeight(innerW));
        _message.SetBounds(S(40), S(ContentTop) + S(4), innerW, height);

        // Two-pass: fit the window height to the message first (the resize re-runs LayoutUi from
        // OnResize), then size the buttons to their captions.
        var buttonH = S(36);
        // The height is converted back to logical units and rounded up. At 1× with a 40 px
        // message: 80 + 4 + 40 + 26 + 36 + 28 = 214.
        var needLogical = (int)Math.Ceiling((S(ContentTop) + S(4) + height + S(26) + buttonH + S(28)) / UiScale);
        if (needLogical != _logicalHeight)
        {
            _logicalHeight = needLogical;
            ClientSize = new Size(ClientSize.Width, S(_logicalHeight));
            // Setting ClientSize fires OnResize, which re-runs LayoutUi. That second pass finds
            // the height matching and goes on to place the buttons.
            return;
        }

        var y = ClientSize.Height - S(28) - buttonH;
        var right = ClientSize.Width - S(40);
        // Placed right to left, so No ends up at the right edge with Yes to its left, 12 px apart.
        foreach (var control in (IEnumerable<ThemedButton?>)[_no, _yes])
        {
            if (control is null) continue;
            // Every button is at least 110 px wide, wider if its caption needs it.
            var width = Math.Max(S(110), control.PreferredWidth());
            right -= width;
            control.SetBounds(right, y, width, buttonH);
            right -= S(12);
        }
    }
}
