/*
 * Init-only limits with defaults: 150 kg weight, 4500 mm span, 12 parts, and sleeve cutting
 * enabled.
 */
namespace Workbench.Piping.Spools;

public sealed class AutoSpoolRules
{
    public double MaxWeightKg { get; init; }  = 150;
    public double MaxSpanMm   { get; init; }  = 4500;
    public int MaxParts       { get; init; }  = 12;
    public bool   CutAtSleeves { get; init; } = true;
}
