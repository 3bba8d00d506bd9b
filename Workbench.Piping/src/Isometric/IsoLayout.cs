using Workbench.Drawing;

namespace Workbench.Piping.Isometric;

/// <summary>Places skeleton nodes on the isometric grid.</summary>
/// <remarks>
/// Schematic: a BFS per connected component, seeded from free ends first, lays successive nodes one
/// <c>runLength</c> along the world's screen directions; free ends that lie too close together
/// are then moved along their run so their labels don't collide.
/// Proportional: every node is simply projected to screen with its real world coordinate.
/// </remarks>
internal static class IsoLayout
{
    /// <summary>Minimum screen gap between adjacent free ends, as a fraction of run length.</summary>
    public const double MinEndSeparation = 0.15;

    /// <summary>
    /// Lay out <paramref name="sk"/> under <paramref name="view"/>. <paramref name="factors"/>
    /// holds non-default per-run factors (run key → factor > 0, absent ⇒ 1.0). Returns the
    /// child node of each run (key → the endpoint that was positioned after walking the run),
    /// so callers can annotate each run.
    /// </summary>
    public static Dictionary<IsoRun, IsoNode> Place(
        IsoSkeleton sk, IsoView view, IsoMode mode, double runLength,
        IReadOnlyDictionary<string, double> factors)
    {
        var children = new Dictionary<IsoRun, IsoNode>();
        if (mode == IsoMode.Proportional)
        {
            foreach (var n in sk.Nodes)
                n.P = IsoProjection.Project(n.Position, view);
            return children;
        }

        var placed = new HashSet<IsoNode>();
        double xOffset = 0;
        // One component at a time, seeded from free ends first, then by key.
        foreach (var seed in sk.Nodes
                     .OrderBy(n => n.Kind == IsoNodeKind.Free ? 0 : 1)
                     .ThenBy(n => n.Key, StringComparer.Ordinal)
                     .ToList())
        {
            // A seed already reached by an earlier BFS belongs to a laid-out component; only
            // unplaced nodes start a new one.
            if (placed.Contains(seed))
                continue;
            seed.P = new Pt(xOffset, 0);
            placed.Add(seed);
            var queue = new Queue<IsoNode>();
            queue.Enqueue(seed);
            var comp = new List<IsoNode> { seed };
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                foreach (var run in cur.Runs.OrderBy(r => r.Key, StringComparer.Ordinal))
                {
                    var next = run.Other(cur);
                    if (placed.Contains(next))
                        continue;
                    var dir = (IsoProjection.Project(next.Position, view) - IsoProjection.Project(cur.Position, view)).Normalized();
                    // A zero-length projected run (two nodes on the same screen point) normalizes
                    // to a short vector; it then runs along +X so the child still lands one run
                    // away.
                    if (dir.Length < 0.5)
                        dir = new Pt(1, 0);
                    // Factors at or below 0.05 are treated as absent and fall back to 1.0, so a
                    // near-zero override cannot collapse a run onto its parent.
                    var f = factors.TryGetValue(run.Key, out var fv) && fv > 0.05 ? fv : 1.0;
                    next.P = cur.P + dir * (runLength * f);
                    placed.Add(next);
                    // Only runs that reach an unplaced node get an entry, so runs closing a loop
                    // have no child here.
                    children[run] = next;
                    comp.Add(next);
                    queue.Enqueue(next);
                }
            }
            // The next component starts two run lengths right of this one's rightmost node, e.g.
            // max X 900 with runLength 300 puts the next seed at X 1500.
            xOffset = comp.Max(m => m.P.X) + 2 * runLength;
        }
        SeparateEnds(sk, children, runLength);
        return children;
    }

    private static void SeparateEnds(IsoSkeleton sk, Dictionary<IsoRun, IsoNode> children, double runLength)
    {
        double minSep = MinEndSeparation * runLength;
        var ends = sk.Nodes.Where(n => n.Kind == IsoNodeKind.Free).OrderBy(n => n.Key, StringComparer.Ordinal).ToList();
        // (run parent, distance child→run parent) — only for a single-run end that IS the run child;
        // all other ends are never moved.
        (IsoNode Parent, double Dist)? Handle(IsoNode n)
        {
            // Ends with more than one run, or that were the parent of their run, are returned null
            // and never moved.
            if (n.Runs.Count != 1 || !children.TryGetValue(n.Runs[0], out var ch) || !ReferenceEquals(ch, n))
                return null;
            return (n.Runs[0].Other(n), n.P.DistanceTo(n.Runs[0].Other(n).P));
        }

        for (int i = 0; i < ends.Count; i++)
        {
            for (int j = i + 1; j < ends.Count; j++)
            {
                var a = ends[i]; var b = ends[j];
                if (a.P.DistanceTo(b.P) >= minSep)
                    continue;
                var ha = Handle(a);
                var hb = Handle(b);
                if (ha == null && hb == null)
                    continue;
                // Moves the end that has a movable handle; when both do, the one nearer its run
                // parent moves, and ties go to the earlier end in key order.
                var move = ha != null && (hb == null || ha.Value.Dist <= hb.Value.Dist) ? a : b;
                var parent = move.Runs[0].Other(move);
                var dir = (move.P - parent.P).Normalized();
                if (dir.Length < 0.5)
                    continue;
                var cur0 = move.P;
                double dist0 = parent.P.DistanceTo(cur0);     // current child→run-parent distance
                double minLen = 0.25 * runLength;             // minimum [schematic] run length
                // Only ends are checked, so a moved end may still land on an inner node or a run.
                bool IsClear(Pt at) => ends.All(e => ReferenceEquals(e, move) || e.P.DistanceTo(at) >= minSep);
                bool done = false;
                // 1) shorten along the run (preferred — the run keeps its meaning),
                //    but never below the minimum run length.
                for (int s = 1; s <= 12 && !done; s++)
                {
                    // Steps are a quarter of minSep, up to twelve, so shortening goes back at most
                    // 3 × minSep.
                    double shorten = s * 0.25 * minSep;
                    // Stops at the first step that would leave the run under 0.25 × runLength;
                    // e.g. runLength 300 gives minSep 45 and minLen 75.
                    if (dist0 - shorten < minLen)
                        break;
                    var at = cur0 - dir * shorten;
                    if (IsClear(at)) { move.P = at; done = true; }
                }
                // 2) then spread outwards if that still collides inside the run.
                for (int s = 1; s <= 12 && !done; s++)
                {
                    // Lengthening uses half-minSep steps, up to 6 × minSep; if no spot clears
                    // every other end, the end stays where it was.
                    var at = cur0 + dir * (s * 0.5 * minSep);
                    if (IsClear(at)) { move.P = at; done = true; }
                }
            }
        }
    }

    /// <summary>Bounding box of the placed nodes: (width, height) in world units.</summary>
    public static (double W, double H) Size(IsoSkeleton sk)
    {
        // An empty skeleton gives (0, 0) instead of letting Max throw.
        if (sk.Nodes.Count == 0)
            return (0, 0);
        return (sk.Nodes.Max(n => n.P.X) - sk.Nodes.Min(n => n.P.X),
                sk.Nodes.Max(n => n.P.Y) - sk.Nodes.Min(n => n.P.Y));
    }

    /// <summary>Count proper crossings between runs (excluding endpoint-sharing pairs).</summary>
    public static int Crossings(IsoSkeleton sk)
    {
        int n = 0;
        var runs = sk.Runs;
        for (int i = 0; i < runs.Count; i++)
            for (int j = i + 1; j < runs.Count; j++)
            {
                var r1 = runs[i]; var r2 = runs[j];
                // Runs sharing an endpoint always meet there, so they are skipped rather than
                // counted.
                if (ReferenceEquals(r1.A, r2.A) || ReferenceEquals(r1.A, r2.B)
                    || ReferenceEquals(r1.B, r2.A) || ReferenceEquals(r1.B, r2.B))
                    continue;                                  // share a node
                if (Intersect(r1.A.P, r1.B.P, r2.A.P, r2.B.P))
                    n++;
            }
        return n;
    }

    private static bool Intersect(Pt p1, Pt p2, Pt p3, Pt p4)
    {
        static double Cross(Pt o, Pt e, Pt f) => (e.X - o.X) * (f.Y - o.Y) - (e.Y - o.Y) * (f.X - o.X);
        double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2), d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
        // Strict signs only: touching or collinear overlapping segments do not count as a
        // crossing.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }
}
