using Workbench.Piping.Model;

namespace Workbench.Piping.Spools;

/// <summary>
/// A summary of one spool, built from the parts and the frame.
///
/// <para>Besides weight and centre of gravity it carries the two things a pipe
/// shop works to: the total centreline length of its parts, and the length of
/// its longest piece of pipe.</para>
/// </summary>
public sealed class SpoolSummary
{
    /// <summary>
    /// Every figure is computed here once from the parts passed in; the summary never changes after
    /// construction, so a changed grouping needs a new summary.
    /// </summary>
    public SpoolSummary(string? name, IReadOnlyList<PipeComponent> parts)
    {
        Name = name;
        Parts = parts;

        double weight = 0;
        Vec3 massMoment = Vec3.Zero;
        // Only parts with both a weight and a centre count towards this, so the centre of gravity
        // is averaged over the weighted-and-located mass, not the whole weight.
        double massOfWeighted = 0;
        double length = 0;
        double longest = 0;
        var kinds = new SortedDictionary<PipeKind, int>();
        Vec3? min = null;
        Vec3? max = null;

        foreach (var part in parts)
        {
            // SortedDictionary keeps the kind counts in enum order, so a display of them comes out
            // the same every time.
            kinds[part.Kind] = kinds.GetValueOrDefault(part.Kind) + 1;

            // A part without a weight adds nothing to the total and is counted instead, so a
            // light-looking spool can be told apart from an unweighed one.
            if (part.WeightKg is { } kg)
            {
                weight += kg;
                if (part.CenterOfGravity is { } cog)
                {
                    // Sum of position times mass; divided by the weighted mass below. Example: 2
                    // kg at x=0 and 6 kg at x=100 give x=600/8=75.
                    massMoment += cog * kg;
                    massOfWeighted += kg;
                }
                else
                {
                    PartsWithoutCg++;
                }
            }
            else
            {
                PartsWithoutWeight++;
            }

            // The axis length is the centreline length only for straight pipe;
            // for a bend or elbow it is the distance across. Measure the
            // centreline itself.
            var partLength = 0.0;
            foreach (var (a, b) in part.AxisSegments())
            {
                partLength += a.DistanceTo(b);
            }
            length += partLength;

            // Only pipe and bends count towards the longest piece; fittings still add to the total
            // length above.
            if (part.Kind is PipeKind.Pipe or PipeKind.BentPipe)
            {
                longest = Math.Max(longest, partLength);
            }

            // Bounds come from port points only, so a part with no ports widens nothing and a
            // spool of such parts has null bounds.
            foreach (var port in part.Ports)
            {
                min = min is null ? port.Point : new Vec3(
                    Math.Min(min.Value.X, port.Point.X),
                    Math.Min(min.Value.Y, port.Point.Y),
                    Math.Min(min.Value.Z, port.Point.Z));
                max = max is null ? port.Point : new Vec3(
                    Math.Max(max.Value.X, port.Point.X),
                    Math.Max(max.Value.Y, port.Point.Y),
                    Math.Max(max.Value.Z, port.Point.Z));
            }
        }

        WeightKg = weight;
        // Null rather than the origin when no part had both weight and centre, so an absent centre
        // is not mistaken for one at zero.
        CenterOfGravity = massOfWeighted > 0 ? massMoment * (1.0 / massOfWeighted) : null;
        PipeLengthMm = length;
        LongestPipeMm = longest;
        Kinds = kinds;
        BoundsMin = min;
        BoundsMax = max;
    }

    /// <summary>The spool's name, or <see langword="null"/> for unassigned parts.</summary>
    public string? Name { get; }

    public bool IsUnassigned => Name is null;

    /// <summary>
    /// <see langword="true"/> when the user has moved one of this spool's parts
    /// since the document was loaded.
    ///
    /// <para>A figure derived from the loaded model no longer describes such a
    /// spool, so a spool whose composition has been edited locally is marked, and
    /// this flag is where it is said.</para>
    /// </summary>
    public bool Edited { get; init; }

    /// <summary>
    /// <see langword="true"/> when this spool was proposed rather than read from the
    /// model's own grouping, and has not been adopted since.
    /// <para>
    /// A proposal is flagged where a number is shown, on the same principle as
    /// <see cref="Edited"/>: it is a suggestion, and the figure is its consequence,
    /// so the two must not look identical.
    /// </para>
    /// </summary>
    public bool Proposed { get; init; }

    public IReadOnlyList<PipeComponent> Parts { get; }

    public double WeightKg { get; }

    public Vec3? CenterOfGravity { get; }

    /// <summary>Total centreline length of the spool's parts.</summary>
    public double PipeLengthMm { get; }

    /// <summary>Length of the spool's longest single piece of pipe — what has to fit a machine.</summary>
    public double LongestPipeMm { get; }

    public IReadOnlyDictionary<PipeKind, int> Kinds { get; }

    /// <summary>Neighbouring spools, through the connections between their parts.</summary>
    public IReadOnlyList<string> Neighbours { get; internal set; } = Array.Empty<string>();

    public Vec3? BoundsMin { get; }
    public Vec3? BoundsMax { get; }

    /// <summary>Parts whose property sets did not include a weight.</summary>
    public int PartsWithoutWeight { get; }

    /// <summary>Parts that had a weight but no coordinates to take a centre from.</summary>
    public int PartsWithoutCg { get; }

    public string DisplayName => Name ?? "(no spool)";

    public override string ToString() => $"{DisplayName}: {Parts.Count} parts, {WeightKg:0.###} kg";
}

/// <summary>The result of grouping the parts by spool.</summary>
public sealed class SpoolSet
{
    public SpoolSet(IReadOnlyList<SpoolSummary> spools, SpoolSummary? unassigned)
    {
        Spools = spools;
        Unassigned = unassigned;
    }

    /// <summary>The named spools, in name order.</summary>
    public IReadOnlyList<SpoolSummary> Spools { get; }

    /// <summary>Parts with no spool assigned, or <see langword="null"/> if there are none.</summary>
    public SpoolSummary? Unassigned { get; }

    public SpoolSummary? Find(string name) =>
        Spools.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Includes unassigned parts, so this is the whole model's weight, not just the named spools'.
    /// </summary>
    public double TotalWeightKg => Spools.Sum(s => s.WeightKg) + (Unassigned?.WeightKg ?? 0);
}
