using Workbench.Piping.Model;

namespace Workbench.Piping.Building;

/// <summary>
/// The tolerances the connection search is done with.
/// </summary>
public sealed class ConnectionOptions
{
    /// <summary>
    /// How close two connection points have to be for them to be joined,
    /// in mm.
    /// </summary>
    public double ConnectToleranceMm { get; init; } = 10.0;

    /// <summary>
    /// How far past the half diameter a point is still allowed to be and
    /// count as being on a branch, in mm. It is a distance, not a
    /// fraction of the diameter.
    /// </summary>
    public double TapExtraMm { get; init; } = 1.0;
}

/// <summary>
/// Works out which connection points are the same point, and where a run
/// of pipe runs into the middle of another.
/// </summary>
/// <remarks>
/// Done in passes, in this order:
/// <list type="number">
/// <item>
/// A connection point that names the part it is at. A free point on the
/// named part that names this part back is taken first; otherwise the
/// nearest free point on it.</item>
/// <item>
/// A pipe that ends between the two ends of a sleeve, flange or coupling,
/// within its radius, is joined to the end of it on the side the pipe
/// comes from.</item>
/// <item>
/// What is left is matched by position, nearest pairs first.</item>
/// <item>
/// A free end that lies on the axis of a pipe or bent pipe is taken as
/// running into the middle of it.</item>
/// </list>
/// </remarks>
public static class ConnectionResolver
{
    // Found by a spatial hash rather than an all-pairs search.
    public sealed record Result(IReadOnlyList<PipeConnection> Connections, IReadOnlyList<PipeTap> Taps, IReadOnlyList<UnresolvedConnection> Unresolved);

    /// <summary>Connects what the model connects, and returns what it did not.</summary>
    public static Result Resolve(IReadOnlyList<PipeComponent> components, ConnectionOptions? options = null)
    {
        options ??= new();
        // Ids are compared ordinally; a duplicate id makes ToDictionary throw, so ids must be
        // unique.
        var byId = components.ToDictionary(c => c.Id, StringComparer.Ordinal);
        // A connection point is identified by part id and port index, and each may be used in only
        // one connection across all passes.
        var used = new HashSet<(string Id, int Index)>();
        var connections = new List<PipeConnection>();
        var unresolved = new List<UnresolvedConnection>();

        // 1. The connections the model names.
        foreach (var comp in components)
        {
            foreach (var port in comp.Ports)
            {
                // Ports already taken as the far end of an earlier named pair are skipped, so a
                // pair that names each other is added once.
                if (port.ConnectedName is null
                    || used.Contains((comp.Id, port.Index)))
                {
                    continue;
                }

                if (!byId.TryGetValue(port.ConnectedName, out var target))
                {
                    unresolved.Add(new UnresolvedConnection(comp.Id, port.Index, port.ConnectedName, UnresolvedReasons.TargetNotInModel));
                    continue;
                }

                if (!target.HasPorts)
                {
                    unresolved.Add(new UnresolvedConnection(comp.Id, port.Index, port.ConnectedName, UnresolvedReasons.TargetHasNoPorts));
                    continue;
                }

                // A free point that names this part back is the pair,
                // the nearest of them; otherwise the nearest free point.
                var candidates = target.Ports
                    .Where(p => !used.Contains((target.Id, p.Index)))
                    .ToList();
                if (candidates.Count == 0)
                {
                    // Every point on the target is taken already; nothing is recorded as
                    // unresolved for this port.
                    continue;
                }

                // A back-naming point is preferred even when a free point without a name is
                // nearer.
                var pick = candidates.Where(p => p.ConnectedName == comp.Id).OrderBy(p => p.Point.DistanceTo(port.Point)).FirstOrDefault()
                    ?? candidates.OrderBy(p => p.Point.DistanceTo(port.Point)).First();
                connections.Add(new PipeConnection(
                    comp.Id, port.Index, target.Id, pick.Index,
                    ConnectionSource.Named, port.Point.DistanceTo(pick.Point)));
                used.Add((comp.Id, port.Index));
                used.Add((target.Id, pick.Index));
            }
        }

        // 1b. A sleeve, flange or coupling spans two points; a pipe that
        // ends between them is joined to the end on the side the pipe
        // comes from.
        foreach (var sleeve in components.Where(c => c.Kind is PipeKind.Sleeve or PipeKind.Flange or PipeKind.Coupling && c.Ports.Count == 2))
        {
            PipePort a = sleeve.Ports[0];
            PipePort b = sleeve.Ports[1];
            Vec3 ab = b.Point - a.Point;
            double abLen2 = ab.Dot(ab);
            // Both ends at the same place give no axis to measure along; the 1e-10 guards the
            // division below.
            if (abLen2 < 1e-10)
            {
                continue;
            }

            Vec3 mid = Vec3.Lerp(a.Point, b.Point, 0.5);
            foreach (var other in components.Where(c => c.Kind is PipeKind.Pipe or PipeKind.BentPipe && c.Ports.Count == 2 && c.Id != sleeve.Id))
            {
                foreach (var end in other.Ports)
                {
                    if (used.Contains((other.Id, end.Index)))
                    {
                        continue;
                    }

                    // Projection of the pipe end onto the sleeve axis as a fraction of its length:
                    // 0 at a, 1 at b. For a 100 mm sleeve, an end 50 mm along gives 0.5.
                    double fraction = (end.Point - a.Point).Dot(ab) / abLen2;
                    // Only the middle 96% counts; an end within 2% of either sleeve end is left
                    // for the position pass.
                    if (fraction <= 0.02 || fraction >= 0.98)
                    {
                        continue; // an end joins an end; pass 2 has those
                    }

                    // Within the larger half diameter, plus the extra,
                    // of the sleeve's axis.
                    double radius = Math.Max(other.OuterDiameterMm ?? 0, sleeve.OuterDiameterMm ?? 0) / 2 + options.TapExtraMm;
                    // A missing diameter counts as 0, so with neither known the radius is just
                    // TapExtraMm.
                    if (end.Point.DistanceTo(a.Point + ab * fraction) > radius)
                    {
                        continue;
                    }

                    // The pipe's other end shows which side the pipe comes from; the sleeve end
                    // lying further that way is chosen.
                    Vec3 onAxis = other.Ports.First(x => x.Index != end.Index).Point;
                    // On a tie the b end is chosen.
                    PipePort port = (onAxis - mid).Dot(a.Point - mid) > (onAxis - mid).Dot(b.Point - mid) ? a : b;
                    // If that sleeve end is taken already, this pipe end stays free for the later
                    // passes rather than using the other sleeve end.
                    if (used.Contains((sleeve.Id, port.Index)))
                    {
                        continue;
                    }

                    connections.Add(new PipeConnection(
                        sleeve.Id, port.Index, other.Id, end.Index,
                        ConnectionSource.Geometric, port.Point.DistanceTo(end.Point)));
                    used.Add((sleeve.Id, port.Index));
                    used.Add((other.Id, end.Index));
                }
            }
        }

        // 2. What is left over, matched by position. Same spatial hash,
        // and the candidate list is taken near the point before the
        // tolerance is applied.
        double cell = Math.Max(options.ConnectToleranceMm, 1e-6);
        // Cells are one tolerance wide, so any two points within tolerance lie in the same or
        // adjacent cells and the 3x3x3 search finds them.
        var grid = new Dictionary<(long, long, long), List<(PipeComponent Comp, PipePort Port)>>();
        foreach (var comp in components)
        {
            foreach (var port in comp.Ports)
            {
                if (used.Contains((comp.Id, port.Index)))
                {
                    continue;
                }

                (long, long, long) key = Cell(port.Point, cell);
                if (!grid.TryGetValue(key, out var list))
                {
                    grid[key] = list = [];
                }

                list.Add((comp, port));
            }
        }

        var pairs = new List<(double Distance, PipeComponent A, PipePort PortA, PipeComponent B, PipePort PortB)>();
        foreach (var (key, list) in grid)
        {
            foreach (var (comp, port) in list)
            {
                for (long dx = -1; dx <= 1; dx++)
                {
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        for (long dz = -1; dz <= 1; dz++)
                        {
                            if (!grid.TryGetValue((key.Item1 + dx, key.Item2 + dy, key.Item3 + dz), out var neighbours))
                            {
                                continue;
                            }

                            foreach (var (other, otherPort) in neighbours)
                            {
                                // Keeps one ordering of each pair, but it also drops two points on
                                // the same part, which are never joined to each other.
                                if (string.CompareOrdinal(comp.Id, other.Id) >= 0)
                                {
                                    continue; // each pair once
                                }

                                double distance = port.Point.DistanceTo(otherPort.Point);
                                if (distance <= options.ConnectToleranceMm)
                                {
                                    pairs.Add((distance, comp, port, other, otherPort));
                                }
                            }
                        }
                    }
                }
            }
        }

        // Nearest first, then by ids, so ties give the same result on every run regardless of
        // dictionary order.
        foreach (var (distance, comp, port, other, otherPort) in pairs.OrderBy(p => p.Distance).ThenBy(p => p.A.Id, StringComparer.Ordinal).ThenBy(p => p.B.Id, StringComparer.Ordinal))
        {
            // A point claimed by a nearer pair earlier in this loop is not joined again.
            if (used.Contains((comp.Id, port.Index)) || used.Contains((other.Id, otherPort.Index)))
            {
                continue;
            }

            connections.Add(new PipeConnection(comp.Id, port.Index, other.Id, otherPort.Index, ConnectionSource.Geometric, distance));
            used.Add((comp.Id, port.Index));
            used.Add((other.Id, otherPort.Index));
        }

        // 3. A run into the middle of another. Only points that are still
        // free are checked, so that ends already joined are not taken as
        // taps as well.
        var taps = new List<PipeTap>();
        // Parts with no or zero diameter are never branches; this also makes the Value read below
        // non-null.
        var branches = components
            .Where(c => c.Kind is PipeKind.Pipe or PipeKind.BentPipe && c.OuterDiameterMm > 0)
            .ToList();
        // Fittings other than sleeve and coupling never get taps, even with a free end.
        foreach (var comp in components.Where(c => BranchKinds.Contains(c.Kind)))
        {
            foreach (var port in comp.Ports)
            {
                if (used.Contains((comp.Id, port.Index)))
                {
                    continue;
                }

                PipeTap? best = null;
                foreach (var branch in branches)
                {
                    if (branch.Id == comp.Id)
                    {
                        continue;
                    }

                    // Half the diameter, plus the extra.
                    double limit = branch.OuterDiameterMm!.Value / 2 + options.TapExtraMm;
                    foreach (var (a, b) in branch.AxisSegments())
                    {
                        // Points that project past a segment's ends are skipped, so a free end
                        // just beyond a pipe's end is not a tap.
                        if (!Project(port.Point, a, b, out var onAxis, out var distance) || distance > limit)
                        {
                            continue;
                        }

                        // Only the single nearest axis across all branches is kept for each free
                        // point.
                        if (best is null || distance < best.DistanceMm)
                        {
                            best = new PipeTap(comp.Id, port.Index, branch.Id, onAxis, distance);
                        }
                    }
                }

                if (best is not null)
                {
                    taps.Add(best);
                }
            }
        }

        // Points that stay free with no named partner appear in none of the three lists.
        return new(connections, taps, unresolved);
    }

    private static readonly PipeKind[] BranchKinds =
    [
        PipeKind.Pipe,
        PipeKind.BentPipe,
        PipeKind.Sleeve,
        PipeKind.Coupling,
    ];


    /// <summary>
    /// Floor, not truncation, so points either side of zero fall in different cells; -0.5 / 10
    /// gives cell -1, not 0.
    /// </summary>
    private static (long, long, long) Cell(Vec3 p, double size) => ((long)Math.Floor(p.X / size), (long)Math.Floor(p.Y / size), (long)Math.Floor(p.Z / size));

    // The nearest point on a segment to p, and how far p is from it.
    // False if the segment is degenerate or p projects outside it.
    private static bool Project(Vec3 p, Vec3 a, Vec3 b, out Vec3 onAxis, out double distance)
    {
        onAxis = default;
        distance = 0;
        Vec3 ab = b - a;
        double len2 = ab.Dot(ab);
        if (len2 < 1e-10)
        {
            return false;
        }

        // Same fraction as in the sleeve pass: 0 at a, 1 at b.
        double t = (p - a).Dot(ab) / len2;
        if (t < 0 || t > 1)
        {
            return false;
        }

        onAxis = a + ab * t;
        distance = p.DistanceTo(onAxis);
        return true;
    }
}
