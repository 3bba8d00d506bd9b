using Workbench.Drawing;
using Workbench.Piping.Model;
using Workbench.Piping.Pcf;
using Workbench.Piping.Spools;

namespace Workbench.Piping.Isometric;

/// <summary>
/// Draws the isometric sheet for one spool: pipe runs, fittings, node symbols
/// and weld marks, and collects the sleeve, reducer, flange and weld data the
/// sheet's annotations need.
/// </summary>
internal static class IsoDrawer
{
    public const string LayerPipe = IsoLayers.Pipe;
    public const string LayerElbow = IsoLayers.Elbow;
    public const string LayerBend = IsoLayers.Bend;
    public const string LayerTee = IsoLayers.Tee;
    public const string LayerValve = IsoLayers.Valve;
    public const string LayerReducer = IsoLayers.Reducer;
    public const string LayerFlange = IsoLayers.Flange;
    public const string LayerCoupling = IsoLayers.Coupling;
    public const string LayerWelds = IsoLayers.Welds;
    public const string LayerEnds = IsoLayers.Ends;
    public const string LayerSleeve = IsoLayers.Sleeve;

    private const double MinSleeveSpan = 3.0;

    private sealed record Ctx(IsoSheet Sheet, IsoView View, double U)
    {
        public List<IsoSleeveInfo> Sleeves { get; } = [];
        public List<IsoReducerInfo> Reducers { get; } = [];
        public List<IsoFlangeInfo> Flanges { get; } = [];
        public List<(Pt P, bool Site, IsoRun Run, double T, IsoNode Node)> Welds { get; } = [];
        public IsoMode Mode { get; init; } = IsoMode.Proportional;
        public IReadOnlyDictionary<string, double> FlangeGaps { get; init; } =
            new Dictionary<string, double>();
    }

    public static IsoResult Draw(
        SpoolSummary spool,
        IsoSkeleton sk,
        IsoView view,
        IsoMode mode,
        IsoOptions options,
        Dictionary<IsoRun, IsoNode> children,
        IReadOnlyDictionary<string, double> factors,
        IReadOnlyDictionary<string, double>? flangeGaps = null)
    {
        var sheet = new IsoSheet { Title = $"{spool.DisplayName} - {view} - {mode}" };
        sheet.AddLayer(LayerPipe, 6, 0.35);
        sheet.AddLayer(LayerElbow, 6, 0.35);
        sheet.AddLayer(LayerBend, 6, 0.35);
        sheet.AddLayer(LayerTee, AciColor.White, 0.35);
        sheet.AddLayer(LayerValve, AciColor.White, 0.35);
        sheet.AddLayer(LayerReducer, 5, 0.25);
        sheet.AddLayer(LayerFlange, 5, 0.25);
        sheet.AddLayer(LayerCoupling, 5, 0.25);
        sheet.AddLayer(LayerSleeve, 5, 0.18);
        sheet.AddLayer(LayerWelds, AciColor.White, 0.25);
        sheet.AddLayer(LayerEnds, 3, 0.25);

        (double w, double h) = IsoLayout.Size(sk);
        // Symbol size reads off the spool's overall extent.
        double u = Math.Max(Math.Max(w, h) * options.SymbolScale, 6.0);
        var c = new Ctx(sheet, view, u)
        {
            FlangeGaps = flangeGaps ?? new Dictionary<string, double>(),
            Mode = mode,
        };

        // Runs and nodes are drawn in ordinal key order, so sheet entity order is the same from
        // one run of the program to the next.
        foreach (IsoRun run in sk.Runs.OrderBy(r => r.Key, StringComparer.Ordinal))
            DrawRun(c, run);

        foreach (IsoNode node in sk.Nodes.OrderBy(n => n.Key, StringComparer.Ordinal))
            DrawNode(c, node);

        List<IsoWeldInfo> welds = OrderWelds(sk, c.Welds);
        List<IsoRunInfo> runs = sk.Runs
            .OrderBy(r => r.Key, StringComparer.Ordinal)
            .Select(r => new IsoRunInfo(
                r.Key, r.A.Key, r.B.Key, r.A.P, r.B.P,
                factors.TryGetValue(r.Key, out double f) ? f : 1.0,
                children.TryGetValue(r, out IsoNode sub) ? sub.Key : null,
                r.Length3D, Across(c, r),
                r.B.Position.Z - r.A.Position.Z,
                Math.Sqrt(Math.Pow(r.B.Position.X - r.A.Position.X, 2)
                         + Math.Pow(r.B.Position.Y - r.A.Position.Y, 2)),
                r.A.Position, r.B.Position))
            .ToList();
        var stats = new IsoStats(w, h, IsoLayout.Crossings(sk),
            sk.Runs.Count, sk.Nodes.Count);
        return new IsoResult(sheet, view, mode, sk, stats, u, runs, c.Sleeves,
            c.Reducers, c.Flanges, welds, StartNode(sk)?.P);
    }

    // ----- geometry helpers -------------------------------------------------

    /// On‑screen direction across a run: the projection of whichever world axis
    /// is least parallel to the run, so the two sleeve bands never coincide.
    private static Pt Across(Ctx c, IsoRun run)
    {
        Vec3 dw = (run.B.Position - run.A.Position).Normalized();
        Pt dp = (run.B.P - run.A.P).Normalized();
        Pt origin = IsoProjection.Project(run.A.Position, c.View);

        // The first probe prefers the vertical axis unless the run is itself near vertical, where
        // it falls back to X. The remaining probes are tried in a fixed order, so the result does
        // not depend on run direction.
        foreach (Vec3 probe in new[]
        {
            Math.Abs(dw.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(1, 0, 0),
            new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1),
        })
        {
            Pt axis = (IsoProjection.Project(run.A.Position + probe * 100.0, c.View) - origin)
                .Normalized();
            // A probe must survive projection with real length. Its sheet direction must also
            // differ from the run's by more than about 20 degrees (|cos| < 0.94); otherwise the
            // sleeve and reducer bands would collapse onto the pipe line.
            if (axis.Length > 0.5 && Math.Abs(axis.X * dp.X + axis.Y * dp.Y) < 0.94)
                return axis;
        }
        // No axis was clear of the run, so the plain sheet perpendicular is used.
        return dp.Perpendicular();
    }

    /// <summary>Sketch mm a fitting at this node swallows along run.</summary>
    private static double Trim(Ctx c, IsoNode node, IsoRun run)
    {
        if (!node.Rounded)
            return 0.0;

        // The trim is converted from world millimetres to sheet units by the run's own scale. For
        // example, a tangent of 50 mm on a 1000 mm run drawn 200 units long gives 10 units.
        double screen = run.A.P.DistanceTo(run.B.P);
        // Shorten in world terms and convert that ratio to the run's on‑screen
        // length.
        double world = Math.Max(run.Length3D, 1e-6);
        // The result is clamped to 0.4-2.4 symbol units so bends stay visible, and it never
        // exceeds 45 % of the run. Trims from both ends therefore cannot meet or cross.
        return Math.Min(
            Math.Clamp(node.TangentMm / world * screen, 0.4 * c.U, 2.4 * c.U),
            0.45 * screen);
    }

    /// <summary>Solid join marker: weld or tap.</summary>
    private static void Dot(Ctx c, Pt at, string layer = LayerWelds, double r = 0.2) =>
        c.Sheet.Add(new IsoCircle(layer, at, r * c.U, true));

    /// <summary>Site weld (field weld) mark: crossed circle, two-line.</summary>
    private static void SiteWeld(Ctx c, Pt at, string tag)
    {
        const string layer = LayerWelds;
        Dot(c, at, layer, 0.2);
        double d = 0.7 * c.U;
        c.Sheet.Add(new IsoLine(layer, at + new Pt(-d, -d), at + new Pt(d, d)) { Tag = tag });
        c.Sheet.Add(new IsoLine(layer, at + new Pt(-d, d), at + new Pt(d, -d)) { Tag = tag });
    }

    // ----- runs -------------------------------------------------------------

    private static void DrawRun(Ctx c, IsoRun run)
    {
        Pt p = run.A.P;
        Pt q = run.B.P;
        // Run parameter to sheet point.
        Pt At(double t) => Pt.Lerp(p, q, t);

        double len = p.DistanceTo(q);
        if (len < 1e-6)
            return;
        Pt dir = (q - p).Normalized();
        // Trims are turned into run parameters here. t0 is where the drawn pipe starts after the
        // fitting at A, and t1 is where it ends before the fitting at B.
        double t0 = Trim(c, run.A, run) / len;
        double t1 = 1 - Trim(c, run.B, run) / len;
        Pt across = Across(c, run);

        // F maps world parameters to sheet parameters. Every item, joint and dimension anchor on
        // this run must pass through it, or it will drift away from the sleeve-normalised drawing.
        Func<double, double> F = NormalizeSleeves(c, run, len);
        // Ranges already drawn for the run's items; the gaps between them are
        // filled with plain pipe afterwards.
        var pipeSegs = new List<(double a, double b, PipeComponent c)>();

        foreach (IsoRunItem it in run.Items.OrderBy(i => i.T0))
        {
            double lo = Math.Max(F(it.T0), t0);
            double hi = Math.Min(F(it.T1), t1);
            // An item fully swallowed by an end trim, or of zero width, draws nothing and takes no
            // gap-filling range.
            if (hi <= lo + 1e-9)
                continue;
            pipeSegs.Add((lo, hi, it.Component));
            double pv0 = lo, pv1 = hi;
            if (it.Component.Kind == PipeKind.Flange)
            {
                // At a run end the pipe stops short of the flange by the
                // flange's pipe cut.
                if (it.T1 >= 0.999999 || it.T0 <= 1e-6)
                {
                    double cut = FlangePipeCut(c,
                        (F(it.T1) - F(it.T0)) * len, it.Component) / len;
                    // The cut never moves the pipe end past the other end of the flange's range.
                    if (it.T1 >= 0.999999) pv1 = Math.Max(lo, hi - cut);
                    else pv0 = Math.Min(hi, lo + cut);
                }
            }
            // Under a sleeve the pipe runs only along the sleeve line.
            if (it.Component.Kind == PipeKind.Sleeve)
            {
                (double nf, double nt) = SleeveLine(run, it);
                pv0 = Math.Max(pv0, F(nf));
                pv1 = Math.Min(pv1, F(nt));
            }
            if (pv1 > pv0 + 1e-9)
                Line(c.Sheet, LayerPipe, At(pv0), At(pv1), it.Component);
        }
        // If the end trims overlap (t1 <= t0), no pipe is drawn at all.
        if (t1 > t0)
        {
            // Fill the gaps between item ranges with plain pipe, owned by the
            // item before each gap.
            double cur = t0;
            PipeComponent? owner = run.OwnerA;
            foreach ((double a, double b, PipeComponent it) in pipeSegs.OrderBy(s => s.a))
            {
                // Each gap belongs to the item before it. The first gap falls back to the run's A
                // owner and then to the leg owner.
                if (a > cur + 1e-9)
                    Line(c.Sheet, LayerPipe, At(cur), At(a), owner ?? run.OwnerA ?? run.LegOwner);
                // Overlapping item ranges are tolerated: cur only moves forward.
                cur = Math.Max(cur, b);
                owner = it;
            }
            if (t1 > cur + 1e-9)
            {
                // The tail after the last item goes to the B owner if there is one. On a run
                // without items it goes to the leg owner, then either end's owner.
                Line(c.Sheet, LayerPipe, At(cur), At(t1),
                    pipeSegs.Count > 0 ? run.OwnerB ?? owner : run.LegOwner ?? run.OwnerA ?? run.OwnerB);
            }
        }

        // Components on the run.
        foreach (IsoRunItem it in run.Items)
            DrawFitting(c, run, it, At(F(it.T0)), At(F(it.T1)), dir, across, F);

        // Weld joints along the run.
        foreach (Vec3 j in run.Joints)
        {
            // Joints are clamped to the run, so a joint slightly off the end still lands at the
            // end.
            double jt = Math.Clamp(run.T(j), 0, 1);
            Pt jp = At(F(jt));
            Dot(c, jp);
            // Run welds carry a run and a parameter but no node. OrderWelds tells the two kinds
            // apart by testing Node first.
            c.Welds.Add((jp, false, run, jt, null!));
        }
    }

    /// <summary>
    /// Where weld numbering starts: the free end lowest in X, then Y, then Z,
    /// then by key; failing any free end, the first node by key.
    /// </summary>
    private static IsoNode? StartNode(IsoSkeleton sk) =>
        sk.Nodes.Where(n => n.Kind == IsoNodeKind.Free)
                .OrderBy(n => n.Position.X).ThenBy(n => n.Position.Y)
                .ThenBy(n => n.Position.Z).ThenBy(n => n.Key, StringComparer.Ordinal)
                .FirstOrDefault()
        ?? sk.Nodes.OrderBy(n => n.Key, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>
    /// Welds ordered by walking distance along the runs from the start node,
    /// then by sheet position.
    /// </summary>
    private static List<IsoWeldInfo> OrderWelds(
        IsoSkeleton sk, List<(Pt P, bool Site, IsoRun Run, double T, IsoNode Node)> welds)
    {
        // With no nodes or no welds there is nothing to number, and StartNode below is never null
        // past this point.
        if (sk.Nodes.Count == 0 || welds.Count == 0)
            return new();

        IsoNode start = StartNode(sk)!;
        // Shortest path by 3D run length, with a small list used as the frontier. Ties are broken
        // by key so the order of equal-distance nodes is stable.
        var dist = sk.Nodes.ToDictionary(n => n, _ => double.PositiveInfinity);
        dist[start] = 0.0;
        var frontier = new List<IsoNode> { start };
        while (frontier.Count > 0)
        {
            IsoNode n = frontier.OrderBy(x => dist[x]).ThenBy(x => x.Key, StringComparer.Ordinal).First();
            frontier.Remove(n);
            foreach (IsoRun r in n.Runs)
            {
                IsoNode o = r.Other(n);
                double cand = dist[n] + r.Length3D;
                // A node is improved only if the gain exceeds 1e-9. This stops float noise from
                // re-queuing nodes forever on loops.
                if (cand < dist[o] - 1e-9)
                {
                    dist[o] = cand;
                    if (!frontier.Contains(o)) frontier.Add(o);
                }
            }
        }

        return welds
            .Select(w =>
            {
                // A node weld takes its node's distance. A run weld takes the shorter way in,
                // through either end, plus its offset along the run. For example, T = 0.25 on a
                // 400 mm run reached at A = 100 and B = 500 gives min(200, 800) = 200.
                double d = w.Node is not null
                    ? (dist.TryGetValue(w.Node, out double nd) ? nd : double.PositiveInfinity)
                    : Math.Min(dist[w.Run.A] + w.T * w.Run.Length3D,
                               dist[w.Run.B] + (1 - w.T) * w.Run.Length3D);
                return new IsoWeldInfo(w.P, w.Site, d);
            })
            .OrderBy(w => double.IsPositiveInfinity(w.PathMm) ? double.MaxValue : w.PathMm)
            .ThenBy(w => Math.Round(w.P.X, 3))
            .ThenBy(w => Math.Round(w.P.Y, 3))
            .ToList();
    }

    /// <summary>
    /// World to sheet parameter for a run with sleeves, in schematic mode only.
    /// Every segment that ends at a sleeve gets the same fixed apparent span and
    /// the rest of the run is rescaled around it.
    /// </summary>
    private static Func<double, double> NormalizeSleeves(Ctx c, IsoRun run, double len)
    {
        // Only schematic sheets are remapped, and only runs that carry a sleeve. Every other case
        // uses the identity, so the world parameter t is drawn where it really lies.
        if (c.Mode != IsoMode.Schematic || !run.Items.Any(i => i.Component.Kind == PipeKind.Sleeve))
            return t => t;

        var sleeveEnds = run.Items.Where(i => i.Component.Kind == PipeKind.Sleeve)
            .SelectMany(i => new[] { i.T0, i.T1 }).ToList();
        // A cut counts as a sleeve end within 2e-6, which tolerates the rounding in item
        // parameters.
        bool AtSleeve(double x) => sleeveEnds.Any(s => Math.Abs(s - x) <= 2e-6);

        // Cut candidates: run ends, fitting edges, weld joints.
        var cand = new List<double> { 0.0, 1.0 };
        foreach (IsoRunItem i in run.Items)
        { cand.Add(i.T0); cand.Add(i.T1); }
        foreach (Vec3 j in run.Joints)
            cand.Add(Math.Clamp(run.T(j), 0, 1));
        var cuts = new List<double>();
        foreach (double x in cand.OrderBy(x => x))
            if (cuts.Count == 0 || x - cuts[^1] > 1e-6) cuts.Add(x);

        int n = cuts.Count - 1;
        if (n < 1)
            return t => t;

        // The fixed span is three symbol units, at most half the run.
        double span = Math.Min(3.0 * c.U / len, 0.5);
        var from = new double[n];
        var apparent = new double[n];
        double fixedTotal = 0;
        for (int k = 0; k < n; k++)
        {
            from[k] = cuts[k + 1] - cuts[k];
            apparent[k] = (AtSleeve(cuts[k]) || AtSleeve(cuts[k + 1]))
                ? span : 0.0;
            fixedTotal += apparent[k];
        }

        // Fixed spans never take more than 85 % of the run.
        if (fixedTotal > 0.85)
        {
            for (int k = 0; k < n; k++)
                apparent[k] *= 0.85 / fixedTotal;
            fixedTotal = 0.85;
        }

        // A fixed segment gives up its own real length. Only what is left over competes for the
        // remaining share (1 - fixedTotal), in proportion to real length.
        var unitShown = new double[n];
        for (int k = 0; k < n; k++)
            unitShown[k] = Math.Max(from[k] - apparent[k], 0);
        double totalUnits = unitShown.Sum();
        var to = new double[n];
        for (int k = 0; k < n; k++)
            to[k] = totalUnits > 1e-12
                ? apparent[k] + unitShown[k] * (1 - fixedTotal) / totalUnits
                : (fixedTotal > 0 ? apparent[k] / fixedTotal : from[k]);

        // The arrays are reused: from becomes the n + 1 cut positions and to1 the cumulative sheet
        // positions, normalised so the map runs from 0 to 1.
        from = cuts.ToArray();
        var to1 = new double[n + 1];
        for (int k = 0; k < n; k++) to1[k + 1] = to1[k] + to[k];
        double total = to1[n];
        if (total < 1e-12)
            return t => t;
        for (int k = 0; k <= n; k++) to1[k] /= total;
        // Piecewise linear and monotonic between cuts. Values outside the first and last cut clamp
        // to the run ends.
        return t =>
        {
            if (t <= from[0]) return to1[0];
            if (t >= from[n]) return to1[n];
            int i = Array.FindLastIndex(from, x => x <= t);
            if (i >= n) return to1[n];
            double d = from[i + 1] - from[i];
            return d < 1e-12 ? to1[i] : to1[i] + (to1[i + 1] - to1[i]) * (t - from[i]) / d;
        };
    }

    private static void Line(
        IsoSheet sheet, string layer, Pt p, Pt q, PipeComponent owner)
    {
        if (p.DistanceTo(q) < 1e-6)
            return;
        // Zero-length lines are dropped. Tag and Group carry the owner's id so the line can be
        // selected with its component.
        sheet.Add(new IsoLine(layer, p, q) { Tag = owner?.Id, Group = owner?.Id });
    }

    /// <summary>
    /// Straight pipe on the run that reaches noticeably into the sleeve's span;
    /// a point touch at either end of the sleeve does not count.
    /// </summary>
    private static List<IsoRunItem> PipesUnder(IsoRun run, IsoRunItem sleeve) =>
        run.Items.Where(x => x != sleeve
            && x.Component.Kind is PipeKind.Pipe
            && x.T1 > sleeve.T0 + 1e-6 && x.T0 < sleeve.T1 - 1e-6).ToList();

    /// <summary>
    /// Part of a sleeve's span the pipe is drawn through. Where the pipes under
    /// it stop short inside it, at a free run end with nothing beyond the
    /// sleeve, the line stops with them.
    /// </summary>
    private static (double, double) SleeveLine(
        IsoRun run, IsoRunItem it)
    {
        double f0 = it.T0, f1 = it.T1;
        List<IsoRunItem> under = PipesUnder(run, it);
        if (under.Count > 0)
        {
            double hi = under.Max(x => x.T1), lo = under.Min(x => x.T0);
            // The side is hanging when no other item on the run lies beyond the sleeve on that
            // side.
            bool Hanging(bool high) =>
                !run.Items.Any(x => x != it && (high ? x.T0 >= it.T1 - 1e-6 : x.T1 <= it.T0 + 1e-6));
            // The line is shortened only when all three hold: the pipe stops inside the sleeve,
            // that run end is free, and the side is hanging. Otherwise it spans the whole sleeve.
            if (hi < it.T1 - 1e-6 && run.B.Kind == IsoNodeKind.Free && Hanging(true))
                f1 = Math.Max(hi, f0);
            if (lo > it.T0 + 1e-6 && run.A.Kind == IsoNodeKind.Free && Hanging(false))
                f0 = Math.Min(lo, f1);
        }
        return (f0, f1);
    }

    private static void DrawSleeve(Ctx c, IsoRun run, IsoRunItem it, Pt mid, Pt dir, Pt across, double seg, Func<double, double> F)
    {
        var sheet = c.Sheet;
        string spec = it.Component.StockName.ToUpperInvariant();
        // Inner sleeves draw narrower, outer ones wider.
        double near = spec.Contains("INNER") ? 0.5 : spec.Contains("OUTER") ? 1.0 : 0.75;
        double s = c.U;
        // The body is at least half a symbol unit long even when the sleeve's sheet range is
        // shorter.
        double doff = Math.Max(seg, 0.5 * s) / 2.0;   // the square's half breadth
        double off = near * s;
        // The corner noses scale down with thinner sleeves and never reach more than 80 % of the
        // half breadth.
        double band = Math.Min(0.30 * s * Math.Min(near / 0.75, 1.0), doff * 0.8);
        string id = it.Component.Id;
        sheet.Add(new IsoPolyline(LayerSleeve, [
            mid - dir * doff + across * off,
            mid + dir * doff + across * off,
            mid + dir * doff - across * off,
            mid - dir * doff - across * off,
        ], true, false) { Tag = id, Group = id });
        // Four solid noses, one per corner.
        foreach (double sa in new[] { -1.0, 1.0 })
            foreach (double sb in new[] { -1.0, 1.0 })
            {
                Pt fo = mid + dir * (doff * sa) + across * (off * sb);
                sheet.Add(new IsoPolyline(LayerSleeve,
                    [fo, fo - dir * (band * sa), fo - across * (band * sb)],
                    true, true) { Tag = id, Group = id });
            }

        PipeComponent comp = it.Component;
        // The nominal length is the distance between the first two ports, else the stock length,
        // else 0.
        double nominal = comp.Ports.Count >= 2
            ? comp.Ports[0].Point.DistanceTo(comp.Ports[1].Point)
            : comp.LengthMm ?? 0;
        double runLength = run.Length3D;

        // Dimension anchors: the run ends and the facing ends of flanges on
        // either side of the sleeve.
        var anchors = new List<double> { 0.0, 1.0 };
        foreach (IsoRunItem x in run.Items.Where(x => x.Component.Kind == PipeKind.Flange))
        {
            if (x.T1 <= it.T0 + 1e-9) anchors.Add(x.T1);
            else if (x.T0 >= it.T1 - 1e-9) anchors.Add(x.T0);
        }
        // An outer sleeve around inner ones is measured to those, and
        // separately to the run ends and flanges.
        bool nested = false;
        var outerAnchors = new List<double>(anchors);
        if (comp.StockName.Contains("OUTER", StringComparison.OrdinalIgnoreCase))
        {
            List<IsoRunItem> inner = run.Items.Where(x => x.Component.Kind == PipeKind.Sleeve
                && x != it
                && x.Component.StockName.Contains("INNER", StringComparison.OrdinalIgnoreCase)
                && x.T0 < it.T1 - 1e-9 && x.T1 > it.T0 + 1e-9).ToList();
            if (inner.Count > 0)
            {
                nested = true;
                // A nested outer sleeve replaces its anchors with the inner sleeves' ends. The
                // run-end and flange anchors are kept in outerAnchors for the second dimension.
                anchors.Clear();
                foreach (IsoRunItem x in inner)
                {
                    anchors.Add(x.T0);
                    anchors.Add(x.T1);
                }
            }
        }

        (double T, double Mm)? Nearest(List<double> ts) => ts
            .Select(r => (T: r, Mm: Math.Abs((r <= it.T0 ? it.T0 : it.T1) - r) * runLength))
            .Where(x => x.Mm >= 1)
            .OrderBy(x => x.Mm)
            .Cast<(double T, double Mm)?>()
            .FirstOrDefault();

        (double lineFrom, double lineTo) = SleeveLine(run, it);
        // Ends of pipes that stop inside the sleeve.
        var pipeEnds = new List<(double T, bool High)>();
        // Pipe-end dimensions apply only to a plain sleeve, neither inner nor wrapping inner ones.
        if (!nested && !comp.StockName.Contains("INNER", StringComparison.OrdinalIgnoreCase))
        {
            foreach (IsoRunItem x in PipesUnder(run, it))
            {
                if (x.T1 < it.T1 - 1e-6 && x.T1 > it.T0 + 1e-6)
                    pipeEnds.Add((x.T1, true));
                if (x.T0 > it.T0 + 1e-6 && x.T0 < it.T1 - 1e-6)
                    pipeEnds.Add((x.T0, false));
            }
        }

        Pt? dimFrom = null, dimTo = null;
        double dimMm = 0;
        (double T, double Mm)? nearest = Nearest(anchors);
        // A single pipe stopping inside the sleeve, when the drawn line is shortened, is
        // dimensioned from that pipe end to the sleeve face. Otherwise the dimension goes to the
        // nearest anchor.
        if (pipeEnds.Count == 1 && (lineFrom > it.T0 + 1e-6 || lineTo < it.T1 - 1e-6))
        {
            (double t, bool high) = pipeEnds[0];
            dimFrom = Pt.Lerp(run.A.P, run.B.P, F(t));
            dimTo = high ? mid + dir * doff : mid - dir * doff;
            dimMm = Math.Abs((high ? it.T1 : it.T0) - t) * runLength;
        }
        else if (nearest is not null)
        {
            (double t, double mm) = nearest.Value;
            dimFrom = Pt.Lerp(run.A.P, run.B.P, F(t));
            dimTo = t <= it.T0 ? mid - dir * doff : mid + dir * doff;
            dimMm = mm;
        }

        Pt? outerFrom = null, outerTo = null;
        double outerMm = 0;
        if (nested)
        {
            (double T, double Mm)? outer = Nearest(outerAnchors);
            if (outer is not null)
            {
                (double t, double mm) = outer.Value;
                outerFrom = Pt.Lerp(run.A.P, run.B.P, F(t));
                outerTo = t <= it.T0 ? mid - dir * doff : mid + dir * doff;
                outerMm = mm;
            }
        }

        c.Sleeves.Add(new IsoSleeveInfo(id,
            mid - dir * doff, mid + dir * doff,
            nominal, across,
            dimFrom, dimTo, dimMm,
            outerFrom, outerTo, outerMm));
    }

    private static double FlangePipeCut(Ctx c, double seg, PipeComponent comp)
    {
        // The cut is twice the flange inset, so the pipe stops at the far face of the disc.
        double cut = FlangeInset(c, seg, comp) * 2;
        if (!c.FlangeGaps.TryGetValue(comp.Id, out double gap))
            return cut;
        double nominal = comp.Ports.Count >= 2
            ? comp.Ports[0].Point.DistanceTo(comp.Ports[1].Point)
            : comp.LengthMm ?? 0;
        // A known gap scales the cut by gap over nominal length, clamped to 0-1. For example, a
        // cut of 8 with a 3 mm gap on a 60 mm flange gives 0.4. A nominal of 0 keeps the full cut.
        return nominal > 1e-6 ? cut * Math.Clamp(gap / nominal, 0, 1) : cut;
    }

    /// <summary>Flange half-thickness on the sheet; a blind is twice as thick.</summary>
    private static double FlangeInset(Ctx c, double seg, PipeComponent comp) =>
        Math.Clamp(seg / 2, 0.18 * c.U, 0.4 * c.U) * (comp.StockName.Contains("BLIND", StringComparison.OrdinalIgnoreCase) ? 2.0 : 1.0);

    private static void DrawFitting(
        Ctx c, IsoRun run, IsoRunItem it, Pt p0, Pt p1, Pt dir, Pt across, Func<double, double> F)
    {
        PipeComponent comp = it.Component;
        var sheet = c.Sheet;
        double u = c.U;
        // Every body is tagged and grouped by the component's id, so each
        // stays selectable.
        Pt mid = Pt.Lerp(p0, p1, 0.5);
        double span = p0.DistanceTo(p1);
        string id = comp.Id;
        IsoPolyline Pl(string layer, params Pt[] pts) =>
            sheet.Add(new IsoPolyline(layer, pts, true, false) { Tag = id, Group = id });
        IsoLine L(string layer, Pt p, Pt q, LineStyle style = default) =>
            sheet.Add(new IsoLine(layer, p, q, style) { Tag = id, Group = id });

        switch (comp.Kind)
        {
            case PipeKind.Sleeve:
                DrawSleeve(c, run, it, mid, dir, across, span, F);
                break;

            case PipeKind.Coupling:
            {
                // Rectangle across the run with one line across its centre.
                double seg = Math.Clamp(span, 0.8 * u, 2.6 * u) / 2;
                double d = 0.75 * u;
                Pl(LayerCoupling,
                    mid - dir * seg + across * d, mid + dir * seg + across * d,
                    mid + dir * seg - across * d, mid - dir * seg - across * d);
                L(LayerCoupling, mid + across * d, mid - across * d);
                break;
            }

            case PipeKind.Union:
            {
                // A box of four separate lines: two across the run, two along it.
                double gap = 0.35 * u, leg = 0.9 * u;
                foreach (double e in new[] { -1, 1 })
                    L(LayerCoupling, mid + dir * gap * e + across * leg,
                        mid + dir * gap * e - across * leg);
                L(LayerCoupling, mid - dir * gap + across * leg, mid + dir * gap + across * leg);
                L(LayerCoupling, mid - dir * gap - across * leg, mid + dir * gap - across * leg);
                break;
            }

            case PipeKind.Flange:
            {
                // Flange disc across the run. At a run end it sits back from
                // the end by its own thickness, a blind by twice that.
                bool blind = comp.StockName.Contains("BLIND", StringComparison.OrdinalIgnoreCase);
                double inset = Math.Clamp(span / 2, 0.18 * u, 0.4 * u);
                double shift = blind ? 2.0 * inset : inset;
                double ft = 1.1 * u;
                // At a run end the disc is pulled inward by the inset, or by twice the inset for a
                // blind. Mid-run it sits at the centre of its range.
                Pt a = it.T1 >= 0.999999 ? p1 - dir * shift : it.T0 <= 1e-6 ? p0 + dir * shift : mid;
                if (it.T1 >= 0.999999 || it.T0 <= 1e-6)
                {
                    Pt far = it.T1 >= 0.999999 ? p1 : p0;
                    double pipeCut = FlangePipeCut(c, span, comp);
                    Pt end = it.T1 >= 0.999999 ? p1 - dir * pipeCut : p0 + dir * pipeCut;
                    double nom = comp.Ports.Count >= 2 ? comp.Ports[0].Point.DistanceTo(comp.Ports[1].Point) : comp.LengthMm ?? 0;
                    // Flange dimension data is collected only for end flanges that have a known
                    // gap.
                    if (c.FlangeGaps.TryGetValue(id, out double gap))
                        c.Flanges.Add(new IsoFlangeInfo(id, end, far, nom, gap, across));
                }
                // A blind is a filled plate. Slip-on flanges get a short hub,
                // weld necks a tapered neck, on the side facing away from the
                // welded end.
                bool slipOn = comp.StockName.Contains("SLIP", StringComparison.OrdinalIgnoreCase)
                    || comp.StockName.Contains("FLG-PL", StringComparison.OrdinalIgnoreCase);
                if (blind)
                {
                    sheet.Add(new IsoPolyline(LayerFlange, [a - dir * (2 * inset) + across * ft,
                        a + dir * (2 * inset) + across * ft,
                        a + dir * (2 * inset) - across * ft,
                        a - dir * (2 * inset) - across * ft], true, true) { Tag = id, Group = id });
                }
                else
                {
                Pl(LayerFlange,
                    a - dir * inset + across * ft, a + dir * inset + across * ft,
                    a + dir * inset - across * ft, a - dir * inset - across * ft);
                if (slipOn && !comp.StockName.Contains("WELD NECK", StringComparison.OrdinalIgnoreCase)
                         && !comp.StockName.Contains("WELDNECK", StringComparison.OrdinalIgnoreCase))
                {
                    PipePort up = comp.Ports.FirstOrDefault(x => x.Index == it.EntryPort);
                    PipePort dn = comp.Ports.FirstOrDefault(x => x.Index != it.EntryPort);
                    string entryCode = PcfBuilder.EndCode(up);
                    // The hub points toward the entry side when the entry end is butt- or
                    // socket-welded, or when the exit end is neither of those. Otherwise it points
                    // toward the exit side.
                    bool enter = entryCode is "BW" or "SW" || PcfBuilder.EndCode(dn) is not ("BW" or "SW");
                    // The comparison is evaluated before the ternary. Equality of the two booleans
                    // flips the hub against dir when the item runs forward and the entry side is
                    // chosen.
                    Pt hubDir = enter == it.EntryT <= it.ExitT ? dir * -1.0 : dir;
                    Pt hubBase = a + hubDir * inset, tip = a + hubDir * (0.9 * u);
                    Pl(LayerFlange,
                        hubBase + across * 0.5 * u, tip + across * 0.5 * u,
                        tip - across * 0.5 * u, hubBase - across * 0.5 * u);
                }
                if (comp.StockName.Contains("WELD NECK", StringComparison.OrdinalIgnoreCase)
                    || comp.StockName.Contains("WELDNECK", StringComparison.OrdinalIgnoreCase))
                {
                    PipePort up = comp.Ports.FirstOrDefault(x => x.Index == it.EntryPort);
                    PipePort dn = comp.Ports.FirstOrDefault(x => x.Index != it.EntryPort);
                    string entryCode = PcfBuilder.EndCode(up);
                    bool enter = entryCode is "BW" or "SW" || PcfBuilder.EndCode(dn) is not ("BW" or "SW");
                    Pt hubDir = enter == it.EntryT <= it.ExitT ? dir * -1.0 : dir;
                    Pt hubBase = a + hubDir * inset, tip = a + hubDir * (1.4 * u);
                    Pl(LayerFlange,
                        hubBase + across * 0.55 * u, tip + across * 0.2 * u,
                        tip - across * 0.2 * u, hubBase - across * 0.55 * u);
                }
                }
                break;
            }

            case PipeKind.Reducer:
            {
                // Concentric cone for the common case. Eccentric stock keeps
                // its straight wall on its flat side.
                double maxP = comp.Ports.FirstOrDefault(x => x.Index == it.EntryPort)?.NominalMm ?? 0;
                double minP = comp.Ports.FirstOrDefault(x => x.Index != it.EntryPort)?.NominalMm ?? 0;
                // The entry end comes first; it is the wide end when its bore
                // is the larger one.
                Pt big = it.EntryT <= it.ExitT ? p0 : p1;
                Pt small = it.EntryT <= it.ExitT ? p1 : p0;
                // The end with the larger bore gets the wider half-height, 0.95 against 0.5 symbol
                // units.
                double bigHalf = (maxP >= minP ? 0.95 : 0.5) * u, smallHalf = (maxP >= minP ? 0.5 : 0.95) * u;
                // Reducers shorter than 0.6 units are drawn one unit long around their centre, so
                // the cone stays readable; the entry end stays on its own side.
                if (span < 0.6 * u)
                {
                    Pt half = dir * (it.EntryT <= it.ExitT ? 0.5 * u : -0.5 * u);
                    big = mid - half;
                    small = mid + half;
                }
                Vec3 pipeDir = (run.B.Position - run.A.Position).Normalized();
                string? flat = IsoReducer.FlatLabel(comp, pipeDir);
                if (flat is not null)
                {
                    // The across direction whose sheet Y is not positive is chosen, so the flat
                    // side does not depend on the sign of across.
                    Pt updir = across.Y <= 0 ? across : across * -1;
                    Pt flatUp = flat == "FOT" ? updir : updir * -1;
                    double hiH = Math.Max(bigHalf, smallHalf), loH = Math.Min(bigHalf, smallHalf);
                    // The flat side runs straight along the pipe.
                    Pt sideBig = maxP >= minP ? big : small, sideSmall = maxP >= minP ? small : big;
                    Pl(LayerReducer,
                        sideBig + flatUp * hiH, sideSmall + flatUp * hiH,
                        sideSmall + flatUp * (hiH - 2 * loH), sideBig - flatUp * hiH);
                }
                else
                {
                    Pl(LayerReducer,
                        big + across * bigHalf, small + across * smallHalf,
                        small - across * smallHalf, big - across * bigHalf);
                }
                // Dimension anchors: the run ends and the facing ends of other
                // fittings on either side of the reducer.
                var anchors = new List<double> { 0.0, 1.0 };
                // Anchors are other fittings' facing ends. Pipes and sleeves are skipped, so the
                // dimension reaches the next real fitting or a run end.
                foreach (IsoRunItem x in run.Items.Where(x => x != it
                    && x.Component.Kind is not (PipeKind.Pipe or PipeKind.Sleeve)))
                {
                    if (x.T1 <= it.T0 + 1e-9) anchors.Add(x.T1);
                    else if (x.T0 >= it.T1 - 1e-9) anchors.Add(x.T0);
                }
                var onSpan = anchors
                    .Select(r => (r, Math.Abs((r <= it.T0 ? it.T0 : it.T1) - r) * run.Length3D))
                    .Where(x => x.Item2 >= 1).OrderBy(x => x.Item2).Cast<(double, double)?>()
                    .FirstOrDefault();
                Pt? runAnchor = null, nearEnd = null; double referenceMm = 0;
                if (onSpan is not null)
                {
                    var (on, mm) = onSpan.Value;
                    // hi and lo are the entry-side and exit-side ends as drawn. The dimension
                    // meets the reducer on the side facing its anchor.
                    Pt hi = it.EntryT <= it.ExitT ? big : small, lo = it.EntryT <= it.ExitT ? small : big;
                    runAnchor = Pt.Lerp(run.A.P, run.B.P, F(on));
                    nearEnd = on <= it.T0 ? hi : lo;
                    referenceMm = mm;
                }
                c.Reducers.Add(new IsoReducerInfo(id, mid, IsoReducer.Sizes(comp),
                    flat, runAnchor, nearEnd, referenceMm, across));
                break;
            }

            case PipeKind.Valve:
            {
                // Two triangles meeting at the centre, plus a stem and
                // handwheel.
                double seg = Math.Clamp(span, 2 * u, 3.5 * u) / 2;
                double half = 0.9 * u;
                Pl(LayerValve,
                    mid - dir * seg + across * half, mid - dir * seg - across * half, mid);
                Pl(LayerValve,
                    mid + dir * seg + across * half, mid + dir * seg - across * half, mid);
                // The stem goes on the same side as the flat-on-top reference above, so all valves
                // on a sheet point the same way.
                Pt up = across.Y <= 0 ? across : across * -1;
                Pt stem = mid + up * (1.9 * u);
                L(LayerValve, mid, stem);
                L(LayerValve, stem - dir * (0.7 * u), stem + dir * (0.7 * u));
                break;
            }
        }
    }

    // NODES ----------------------------------------------------------------

    private static void DrawNode(Ctx c, IsoNode n)
    {
        switch (n.Kind)
        {
            // A rounded joint is a curve from one trimmed run end, through the
            // corner, to the other, tangent at both ends.
            case IsoNodeKind.Elbow:
            case IsoNodeKind.Bend:
            {
                // Only two-run corners get a curve. Other run counts and untrimmed ends draw
                // nothing here.
                if (n.Runs.Count != 2)
                    break;
                IsoRun a = n.Runs[0], b = n.Runs[1];
                double ta = Trim(c, n, a), tb = Trim(c, n, b);
                if (ta < 1e-6 || tb < 1e-6)
                    break;
                // A direction that normalises to zero comes from a zero-length leg; it is rejected
                // rather than drawing a curve along nothing.
                Pt inA = (a.Other(n).P - n.P).Normalized();
                Pt inB = (b.Other(n).P - n.P).Normalized();
                if (inA.Length < 0.5 || inB.Length < 0.5)
                    break;
                string layer = n.Kind == IsoNodeKind.Elbow ? LayerElbow : LayerBend;
                // The control point is the corner itself, and the curve ends where Trim cut each
                // run. Curve and pipe therefore meet exactly.
                c.Sheet.Add(new IsoBezier(
                    layer, n.P + inA * ta, n.P, n.P + inB * tb) { Tag = n.Owner?.Id, Group = n.Owner?.Id });
                break;
            }

            case IsoNodeKind.Tap:
                // A tap is a weld dot.
                Dot(c, n.P);
                // Node welds carry no run. Their distance comes from the node alone in OrderWelds.
                c.Welds.Add((n.P, false, null!, 0, n));
                break;

            case IsoNodeKind.Free:
            // Free ends: a site weld mark, or else a small end circle.
            {
                if (n.Site)
                {
                    SiteWeld(c, n.P, n.Owner?.Id);
                    // Only site ends become numbered welds. Plain free ends get an end circle and
                    // no entry.
                    c.Welds.Add((n.P, true, null!, 0, n));
                }
                else
                    c.Sheet.Add(new IsoCircle(LayerEnds, n.P, 0.28 * c.U, false) { Tag = n.Owner?.Id, Group = n.Owner?.Id });
                break;
            }
        }
    }
}
