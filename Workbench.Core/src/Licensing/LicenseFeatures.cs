namespace Workbench.Core.Licensing;

/// <summary>
/// The feature flags a licence can carry. A flag is a capability; a PACK is a
/// named set of flags a licence can also be granted.
/// </summary>
public static class LicenseFeatures
{
    public const string Bcf = "bcf";
    public const string CommentsReport = "comments-report";
    public const string Diff = "diff";
    public const string Collisions = "collisions";
    public const string Piping = "piping";
    public const string Isometric = "iso";
    public const string Pcf = "pcf";
    public const string Weights = "weights";
    public const string CadImport = "cad-import";
    public const string ProEdition = "pro";

    public sealed record Pack(string Key, string Name, IReadOnlyList<string> Features);

    /// <summary>The packs the core defines, in the order they are listed.</summary>
    public static IReadOnlyList<Pack> Packs { get; } = new[]
    {
        new Pack(Key: "piping",        Name: "Piping",          Features: new[] { Piping, Isometric, Pcf }),
        new Pack("weights",       "Weights",        new[] { Weights }),
        new Pack("review",        "Review+",        new[] { Bcf, CommentsReport, Diff, Collisions }),
        new Pack("import-export", "Import/Export",  new[] { CadImport }),
    };

    /// <summary>Every Pro feature a full-entitlement licence carries.</summary>
    public static IReadOnlyList<string> AllPro { get; } =
        new[] { Bcf, CommentsReport, Diff, Collisions, Piping, Isometric, Pcf, Weights, CadImport };

    /// <summary>The pack a feature belongs to, or null if the core names no
    /// pack that carries it.</summary>
    public static Pack? PackOf(string feature) => Packs.FirstOrDefault(p => p.Features.Contains(feature, StringComparer.Ordinal));

    /// <summary>The implications of possession: isometric drawings and PCF
    /// export imply Piping; Piping implies neither.</summary>
    public static IReadOnlyCollection<string> WithDependencies(IEnumerable<string> features)
    {
        // Returns a new set; the caller's collection is not modified.
        var set = new HashSet<string>(features, StringComparer.Ordinal);
        // For example {"pcf"} becomes {"pcf", "piping"}, while {"piping"} stays as it is.
        if (set.Contains(Isometric) || set.Contains(Pcf)) { set.Add(Piping); }
        return set;
    }

    /// <summary>The message a locked feature's save error leads with: it NAMES
    /// the pack that serves it — "needs the Review+ pack or Pro".</summary>
    public static string NeededText(string feature)
    {
        var pack = PackOf(feature);
        return pack is null
            ? $"{DisplayName(feature)} needs an Talledex Workbench Pro licence."
            : $"{DisplayName(feature)} needs the {pack.Name} pack or an Talledex Workbench Pro licence.";
    }

    /// <summary>What a feature set IS, in the owner's own words: "Pro" for full
    /// entitlement, pack names for whole packs, friendly flag names for the
    /// loose rest — "Review+ + Weights".</summary>
    public static string Describe(IEnumerable<string> features)
    {
        var set = new HashSet<string>(WithDependencies(features ?? Array.Empty<string>()), StringComparer.Ordinal);
        // ProEdition is not in AllPro, so the "pro" flag alone is not enough to produce "Pro".
        if (AllPro.All(set.Contains)) return "Pro";

        var parts = new List<string>();
        // Packs are taken whole in list order and their flags removed, so one flag is never named
        // twice. For example {bcf, comments-report, diff, collisions, weights} gives "Review+ +
        // Weights".
        foreach (var pack in Packs)
        {
            if (!pack.Features.All(set.Contains)) continue;
            parts.Add(pack.Name);
            foreach (var f in pack.Features) set.Remove(f);
        }
        // Remaining flags follow AllPro order; flags outside AllPro, such as "pro", are never
        // named.
        foreach (var f in AllPro)
        {
            if (set.Contains(f)) { parts.Add(DisplayName(f)); }
        }
        return parts.Count > 0 ? string.Join(" + ", parts) : "no Pro features";
    }

    /// <summary>Whether a feature flag names a Pro capability.</summary>
    public static bool IsPro(string feature) => AllPro.Contains(feature, StringComparer.Ordinal);

    /// <summary>The owner-facing name of a feature flag.</summary>
    public static string DisplayName(string feature) => feature switch
    {
        Bcf => "BCF exchange",
        CommentsReport => "The comments report",
        Diff => "Version compare",
        Collisions => "Collision detection",
        Piping => "Piping and spools",
        Isometric => "Isometric drawings",
        Pcf => "PCF export",
        Weights => "Weights and centres of gravity",
        CadImport => "CAD import/export",
        _ => feature,
    };
}
