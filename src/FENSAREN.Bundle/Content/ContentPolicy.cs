using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using FENSAREN.Bundle.Json;

namespace FENSAREN.Bundle.Content;

/// <summary>
/// The bundler's <b>own</b> safety policy for mod content: which relative paths it may ever ship.
///
/// <para>
/// Sources arrive untrusted, so the policy is explicit: a path is bundled only when it matches an
/// allow rule _and_ is not on the <see cref="NeverShipList"/>.  Never-ship wins over allow, always.
/// </para>
/// </summary>
public sealed class ContentPolicy
{
    /// <summary>The discriminator a policy file must carry.</summary>
    public const string PolicyFormat = "fensaren-bundle-policy";

    private readonly ConcurrentDictionary<string, Regex[]> _compiled = new(StringComparer.OrdinalIgnoreCase);

    public ContentPolicy(IReadOnlyList<AllowRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        foreach (var rule in rules)
            ValidateRule(rule);

        Rules = rules;
    }

    private static readonly Lazy<ContentPolicy> DefaultPolicy = new(LoadDefault);

    /// <summary>The policy shipped with the bundler.</summary>
    public static ContentPolicy Default => DefaultPolicy.Value;

    public IReadOnlyList<AllowRule> Rules { get; }

    /// <summary>
    /// This policy plus <paramref name="other"/>'s rules, as a new one.
    /// </summary>
    public ContentPolicy Extend(ContentPolicy other)
    {
        ArgumentNullException.ThrowIfNull(other);

        return new ContentPolicy([.. Rules, .. other.Rules]);
    }

    /// <summary>
    /// Whether <paramref name="modRelativePath"/> inside mod <paramref name="modName"/> may be bundled.
    ///
    /// <para>
    /// Both checks run, in order: the never-ship list first (a hostile source plants keys and
    /// characters _inside_ allowed directories), then the allow rules.  A path that survives both is
    /// shipped; everything else is refused and named.
    /// </para>
    /// </summary>
    public PolicyDecision Evaluate(string modName, string modRelativePath)
    {
        ArgumentNullException.ThrowIfNull(modName);
        ArgumentNullException.ThrowIfNull(modRelativePath);

        if (NeverShipList.Check(modRelativePath) is { } hit)
        {
            return new PolicyDecision(
                false,
                BundleErrorCode.NeverShip,
                $"never ships ({hit.Category}): {hit.Reason}",
                hit.Category);
        }

        var rules = _compiled.GetOrAdd(modName, static (name, policy) =>
            policy.Rules.Select(r => Compile(r.Path, name)).ToArray(), this);

        for (var i = 0; i < Rules.Count; i++)
        {
            var rule = Rules[i];

            if (rules[i].IsMatch(modRelativePath) &&
                (rule.Extensions.Count == 0 ||
                 rule.Extensions.Any(e => modRelativePath.EndsWith(e, StringComparison.OrdinalIgnoreCase))))
            {
                return PolicyDecision.Allow;
            }
        }

        return new PolicyDecision(
            false,
            BundleErrorCode.NotAllowed,
            "is not on the allow-list (add a rule with --policy if this is real mod content)");
    }

    /// <summary>
    /// Read a policy from its on-disk JSON.  An error names the file: it is user-supplied input and
    /// the user has to be able to find the mistake.
    /// </summary>
    public static ContentPolicy Load(ReadOnlyMemory<byte> utf8)
    {
        using var document = StrictJsonObject.Parse(utf8, "policy file", BundleErrorCode.Usage);
        var root = new StrictJsonObject(document.RootElement, "policy", BundleErrorCode.Usage);

        if (root.String("format") != PolicyFormat || root.Int32("version") != 1)
        {
            throw new BundleException(
                BundleErrorCode.Usage,
                $"The policy file must have \"format\": \"{PolicyFormat}\" and \"version\": 1.");
        }

        if (document.RootElement.TryGetProperty("comment", out _))
            root.NullableString("comment"); // The one advisory field: parsed, then never read.

        var rules = new List<AllowRule>();
        var allow = root.Array("allow", 1000);

        for (var i = 0; i < allow.Count; i++)
        {
            var rule = new StrictJsonObject(allow[i], $"policy.allow[{i}]", BundleErrorCode.Usage);
            var path = rule.String("path");

            var extensions = new List<string>();
            if (allow[i].TryGetProperty("extensions", out _))
            {
                foreach (var element in rule.Array("extensions", 200))
                {
                    if (element.ValueKind != System.Text.Json.JsonValueKind.String)
                        throw new BundleException(BundleErrorCode.Usage, $"policy.allow[{i}].extensions must hold strings.");

                    extensions.Add(StrictJsonObject.TryGetText(element) ??
                        throw new BundleException(BundleErrorCode.Usage, $"policy.allow[{i}].extensions holds invalid text."));
                }
            }

            rule.EnsureNoUnknown();
            rules.Add(new AllowRule(path, extensions));
        }

        root.EnsureNoUnknown();

        try
        {
            return new ContentPolicy(rules);
        }
        catch (ArgumentException exception)
        {
            throw new BundleException(
                BundleErrorCode.Usage,
                $"The policy file has a bad rule: {exception.Message}",
                exception);
        }
    }

    private static ContentPolicy LoadDefault()
    {
        using var stream = typeof(ContentPolicy).Assembly.GetManifestResourceStream("FENSAREN.Bundle.DefaultPolicy.json")
            ?? throw new InvalidOperationException("The embedded default policy is missing.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Load(buffer.ToArray());
    }

    private static void ValidateRule(AllowRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // Validate the literal part, not the `{mod}` token: a rule is a sample path plus the `**`
        // that recurses, so a literal `..` anywhere is still refused.
        var sample = rule.Path.Replace("{mod}", "mod", StringComparison.Ordinal)
                              .Replace("**", "x", StringComparison.Ordinal)
                              .Replace('*', 'x').Replace('?', 'x');

        var problem = BundlePath.Problem(sample, 240);
        if (problem is not null ||
            (rule.Path.Contains('{', StringComparison.Ordinal) &&
             !rule.Path.Contains("{mod}", StringComparison.Ordinal)))
        {
            throw new ArgumentException($"\"{rule.Path}\" is not a safe relative glob ({problem ?? "unknown {token}"}).");
        }

        foreach (var extension in rule.Extensions)
        {
            if (extension.Length < 2 || extension[0] != '.' ||
                extension.IndexOfAny(['/', '*', '?', '\\']) >= 0)
            {
                throw new ArgumentException($"\"{extension}\" is not an extension like \".txt\".");
            }
        }
    }

    /// <summary>
    /// Compile a glob for one mod: <c>{mod}</c> becomes the mod name, <c>**</c> recurses across
    /// folders, <c>*</c> stays within one, <c>?</c> is one character.
    /// </summary>
    private static Regex Compile(string glob, string modName)
    {
        var pattern = new StringBuilder("^");

        var parts = glob.Split("{mod}");
        for (var p = 0; p < parts.Length; p++)
        {
            if (p > 0)
                pattern.Append(Regex.Escape(modName));

            var part = parts[p];
            for (var i = 0; i < part.Length; i++)
            {
                var c = part[i];
                if (c == '*' && i + 1 < part.Length && part[i + 1] == '*')
                {
                    // `**/` also matches nothing, so `**/defs/*` covers a path right under defs/.
                    if (i + 2 < part.Length && part[i + 2] == '/')
                    {
                        pattern.Append("(?:[^/]+/)*");
                        i += 2;
                    }
                    else
                    {
                        pattern.Append(".*");
                        i++;
                    }
                }
                else if (c == '*')
                {
                    pattern.Append("[^/]*");
                }
                else if (c == '?')
                {
                    pattern.Append("[^/]");
                }
                else
                {
                    pattern.Append(Regex.Escape(c.ToString()));
                }
            }
        }

        pattern.Append('$');

        return new Regex(pattern.ToString(), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(1));
    }
}
