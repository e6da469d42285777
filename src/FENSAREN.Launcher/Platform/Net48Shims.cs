// net48 stand-ins for .NET Core-only APIs used by the app (C# 14 extension members + ApplicationConfiguration).
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

static class Net48Shims
{
    /// <summary>
    /// Keeps the text per box without keeping the box alive: an entry goes away when its TextBox is
    /// collected.
    /// </summary>
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>TextBox.PlaceholderText (.NET Core 3.0+): stored only; draw it, or EM_SETCUEBANNER on Windows.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var s) ? s : "";
            // ConditionalWeakTable.Add throws on a key that is already present, so the old entry
            // is removed first.
            set { Placeholders.Remove(box); Placeholders.Add(box, value); }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        // Always reads false. The setter drops the value, so object initializers written for newer
        // WinForms still compile.
        public bool UseDescriptionForTitle { get => false; set { } }
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }

    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }

    extension(string s)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var sb = new StringBuilder(); int at = 0, hit;
            // Each search resumes after the match it just replaced, so a replacement that contains
            // oldValue is not scanned again. Example: "aXbXc" with "X" → "-" gives "a-b-c".
            while ((hit = s.IndexOf(oldValue, at, comparison)) >= 0) { sb.Append(s, at, hit - at).Append(newValue); at = hit + oldValue.Length; }
            return sb.Append(s, at, s.Length - at).ToString();
        }
    }

    extension(GraphicsPath path)
    {
        // GraphicsPath on net48 only takes arrays, so the span is copied.
        public void AddPolygon(ReadOnlySpan<PointF> points) => path.AddPolygon(points.ToArray());
    }

    extension(Environment)
    {
        /// <summary>The launcher's own exe (Polyfill's ProcessPath names the mono binary under Mono).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}

/// <summary>What the .NET 6+ WinForms generator writes.</summary>
static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
