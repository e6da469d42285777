namespace FENSAREN.Launcher.App.Theme;

internal sealed partial class ThemedCheckBox
{
    private sealed partial class CheckAccessible
    {
        /// <summary>
        /// Keeps the owner so State and DefaultAction can read its Checked value.
        /// </summary>
        public CheckAccessible(ThemedCheckBox owner) : base(owner) => _owner = owner;
    }
}
