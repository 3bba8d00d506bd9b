using System.Linq;

namespace Workbench.Core.Weights;

/// <summary>One weighted element after the user overlay: what it weighs and which
/// group it belongs to now, plus what the computed rules said before the overlay.</summary>
public sealed record EffectiveItem(WeightItem Item, WeightItem? Original, string Group,
    string ByRules, bool Edited, bool Excluded);

/// <summary>Result summary for the weight selection: the groups, the lightship and
/// its checks, and the excluded and edited counts.</summary>
public sealed record WeightSummary(IReadOnlyList<GroupResult> Groups, GroupResult Lightship,
    IReadOnlyList<TargetCheck> LightshipChecks, int Excluded = 0, int Edited = 0)
{
    /// <summary>
    /// Summed from the groups on each read, so it always matches them.
    /// </summary>
    public int Items => Groups.Sum(g => g.Items);
}

/// <summary>
/// MarginKg on top of Kg presumably gives TotalKg; Cg stays null when nothing could be located.
/// </summary>
public sealed record GroupResult(string Name, int Items, int WithoutWeight, int WithoutCg,
    double Kg, double MarginPercent, double MarginKg, double TotalKg,
    CgPoint? Cg, double CgCoverage);

/// <summary>
/// L, T and V are the longitudinal, transverse and vertical coordinates.
/// </summary>
public readonly record struct CgPoint(double L, double T, double V);
