namespace Workbench.Core.Weights;

/// <summary>
/// One target/tolerance check: the target, the actual value, their delta, the tolerance
/// and the resulting status.
/// </summary>
public sealed record TargetCheck(string What, double Target, double Actual, double Delta, double Tolerance, Light Status);

/// <summary>One loaded item's contribution: a label, its category (Fuel/Cabin/…), its fill
/// percentage, its mass and its CG position.</summary>
public sealed record ConditionRow(string Name, string Category, double Percent, double Kg, CgPoint Cg);

/// <summary>One loading condition: total mass and (when loaded) its CG + per-item contributions.</summary>
public sealed record ConditionResult(
    string Name,
    double LightshipKg,
    double DeadweightKg,
    double TotalKg,
    CgPoint? Cg,
    IReadOnlyList<ConditionRow> Rows,
    IReadOnlyList<TargetCheck> Checks);

/// <summary>A check's status, worst last: <c>Max</c> of several is the worst.</summary>
public enum Light { None, Green, Amber, Red }
