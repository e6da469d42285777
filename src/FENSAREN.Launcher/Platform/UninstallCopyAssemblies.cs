using System.Reflection;
using System.Runtime.CompilerServices;

/// <summary>
/// The uninstall copy (%TEMP%\FENSAREN-uninstall-&lt;guid&gt;.exe) is the exe alone: a .NET 8 single-file exe carried
/// its DLLs inside, a net48 exe finds them only beside itself. Started with <c>--uninstall-run &lt;folder&gt;</c>, it
/// takes them from that install folder: all read into memory at the first lookup (before Main runs), so they stay
/// at hand after the folder is removed and its files are never held open.
/// </summary>
static class UninstallCopyAssemblies
{
    /// <summary>
    /// One Assembly per simple name: a repeated resolve returns the instance already loaded instead
    /// of loading the image a second time.
    /// </summary>
    static readonly Dictionary<string, Assembly> Loaded = new(StringComparer.OrdinalIgnoreCase);
    static Dictionary<string, byte[]>? images;

    [ModuleInitializer]
    internal static void Attach() => AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
    {
        // Read when needed: under Mono the command line is not set yet while module initializers run.
        string[] args = Environment.GetCommandLineArgs();
        // The install folder is the argument after the flag. Without one the handler returns null,
        // and normal probing decides.
        int at = Array.FindIndex(args, a => string.Equals(a, "--uninstall-run", StringComparison.OrdinalIgnoreCase));
        if (at < 0 || at + 1 >= args.Length)
            return null;
        string name = new AssemblyName(e.Name).Name ?? string.Empty;
        // Resolve events can fire on several threads at once, so the cache and the first read
        // share one lock.
        lock (Loaded)
        {
            if (Loaded.TryGetValue(name, out Assembly? assembly))
                return assembly;
            // The whole folder is read once, at the first lookup. A missing folder gives an empty
            // map, so every later lookup returns null.
            images ??= Directory.Exists(args[at + 1])
                ? Directory.GetFiles(args[at + 1], "*.dll").ToDictionary(Path.GetFileNameWithoutExtension, File.ReadAllBytes, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, byte[]>();
            if (!images.TryGetValue(name, out byte[]? image))
                return null;
            return Loaded[name] = Assembly.Load(image);
        }
    };
}
