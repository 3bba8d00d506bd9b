using System;
using System.Collections.Generic;
using System.Linq;
using Workbench.Piping.Model;
using Workbench.Piping.Pcf;
using Workbench.Piping.Spools;

namespace Workbench.Piping.Isometric;

/// <summary>
/// A spool's piping as a <b>skeleton</b>: nodes joined by runs, one per wall that
/// will be drawn — not one per pipe. Fittings are found by what they <i>are</i>,
/// not by asking the wire which ones it passes through.
/// </summary>
/// <remarks>
/// An elbow is its <b>corner</b>; a tee is its <b>centre</b>; a bent pipe is its
/// polyline. The straight pipe or stub between two corners is a run.
/// </remarks>
public sealed class IsoSkeleton
{
    public List<IsoNode> Nodes { get; } = [];
    public List<IsoRun> Runs { get; } = [];

    /// <summary>The spool's parts the skeleton is built from.</summary>
    public List<PipeComponent> Parts { get; } = [];

    public static IsoSkeleton Build(PipeNetwork network, SpoolSummary spool)
        => new Builder(network, spool).Build();

    private sealed class Builder(PipeNetwork net, SpoolSummary spool)
    {
        private readonly PipeNetwork _net = net;
        private readonly SpoolSummary _spool = spool;
        private readonly IsoSkeleton _sk = new();
        // A kind is decided from what a part is, not from whether something does not connect.
        private static readonly PipeKind[] InLine =
        [
            PipeKind.Pipe, PipeKind.Sleeve, PipeKind.Coupling, PipeKind.Flange, PipeKind.Reducer, PipeKind.Valve, PipeKind.Union,
        ];
        private readonly Dictionary<string, PipeComponent> _parts = new(StringComparer.Ordinal);
        private readonly Dictionary<(string, int), (string Id, int Port)> _link = [];
        private readonly Dictionary<(string, int), IsoNode> _cornerNode = [];
        private readonly Dictionary<string, IsoNode> _free = new(StringComparer.Ordinal);
        private readonly HashSet<(string, int)> _done = [];
        private readonly HashSet<string> _visited = new(StringComparer.Ordinal);
        private readonly HashSet<(string, int)> _outside = [];

        public IsoSkeleton Build()
        {
            foreach (PipeComponent p in _spool.Parts)
            {
                if (p.HasPorts && (p.Kind is PipeKind.Elbow or PipeKind.Tee or PipeKind.BentPipe || InLine.Contains(p.Kind)))
                    { _parts[p.Id] = p; _sk.Parts.Add(p); }
            }
            foreach (PipeConnection c in _net.Connections)
            {
                bool a = _parts.ContainsKey(c.A), b = _parts.ContainsKey(c.B);
                if (a && b) { _link[(c.A, c.PortA)] = (c.B, c.PortB); _link[(c.B, c.PortB)] = (c.A, c.PortA); continue; }
                // A connection to a part outside this set is only recorded when that part belongs
                // to a named spool; such a port's free node is later flagged as a site joint.
                if (a && _net.Find(c.B)?.SpoolName is { Length: > 0 }) { _outside.Add((c.A, c.PortA)); continue; }
                if (b && _net.Find(c.A)?.SpoolName is { Length: > 0 }) { _outside.Add((c.B, c.PortB)); }
            }

            // Corner nodes must all exist before any run is traced, because Follow ends a run at
            // the first corner node it meets.
            foreach (PipeComponent p in _sk.Parts.OrderBy(p => p.IfcLabel))
                MakeCorner(p);

            foreach (PipeComponent from in _sk.Parts.Where(p => p.Kind is PipeKind.Elbow or PipeKind.BentPipe or PipeKind.Tee).OrderBy(p => p.IfcLabel))
                StartRunsFrom(from);
            // Chains with no corner at all are only picked up here, after the corner runs have
            // marked the parts they used.
            foreach (PipeComponent p in _sk.Parts.Where(p => InLine.Contains(p.Kind)).OrderBy(p => p.IfcLabel))
                StartFreeChain(p);

            // Items are placed only after every run's path is complete, since the parameter
            // depends on the whole run.
            foreach (IsoRun run in _sk.Runs) PlaceItems(run);
            SplitAtTaps();
            Finish();
            return _sk;
        }

        private IsoNode NewNode(string key, IsoNodeKind kind, Vec3 pos, PipeComponent owner)
        { var n = new IsoNode(key, kind, pos, owner); _sk.Nodes.Add(n); return n; }

        /// <summary>Leaves a part out of the skeleton with its links, so the runs of its neighbours end there.</summary>
        private void Drop(PipeComponent p)
        {
            _parts.Remove(p.Id); _sk.Parts.Remove(p);
            foreach (var key in _link.Where(l => l.Key.Item1 == p.Id || l.Value.Id == p.Id).Select(l => l.Key).ToList()) _link.Remove(key);
        }

        private void MakeCorner(PipeComponent p)
        {
            switch (p.Kind)
            {
                case PipeKind.Elbow:
                {
                    PipePort a = p.Ports.First(x => x.Index == 1), b = p.Ports.FirstOrDefault(x => x.Index == 2) ?? a;
                    Vec3? c = PipeGeometry.ElbowCentre(a.Point, b.Point, p.CenterOfGravity, PipeGeometry.NetAngleDeg(p));
                    // When no centre can be found from the geometry, the corner falls back to the
                    // midpoint of the two ports.
                    Vec3 pos = c ?? Vec3.Lerp(a.Point, b.Point, .5);
                    IsoNode n = NewNode("E:" + p.Id, IsoNodeKind.Elbow, pos, p);
                    // The tangent length is the mean distance from the two ports to the corner, so
                    // it is still set when the ports sit unevenly from the centre.
                    n.TangentMm = (pos.DistanceTo(a.Point) + pos.DistanceTo(b.Point)) / 2; // tangent points lie between port and centre
                    _cornerNode[(p.Id, a.Index)] = n; _cornerNode[(p.Id, b.Index)] = n;
                    break;
                }
                case PipeKind.Tee:
                {
                    (PipePort Run0, PipePort Run1, PipePort Branch)? t = PipeGeometry.TeeEnds(p);
                    // A tee whose run and branch ends cannot be told apart is dropped from the
                    // skeleton altogether, so no run can start from it or stop at it.
                    if (t is null) { Drop(p); break; }
                    IsoNode n = NewNode("T:" + p.Id, IsoNodeKind.Tee, PipeGeometry.TeeCentre(t.Value), p);
                    foreach (PipePort q in p.Ports) _cornerNode[(p.Id, q.Index)] = n;
                    break;
                }
                case PipeKind.BentPipe:
                {
                    IReadOnlyList<BendNode> nodes = p.BendNodes;
                    PipePort port1 = p.Ports.First(x => x.Index == 1), port2 = p.Ports.FirstOrDefault(x => x.Index == 2) ?? port1;
                    // A bent pipe with no bend nodes has no corner to place and is dropped like an
                    // unreadable tee.
                    if (nodes.Count == 0) { Drop(p); break; }
                    // With two or more bend nodes, the list is reversed when port 2 is nearer the
                    // first node than the last. With a single node, the port nearer to it is taken
                    // as the start.
                    bool reversed = nodes.Count >= 2
                        ? port2.Point.DistanceTo(nodes[0].Point) < port2.Point.DistanceTo(nodes[^1].Point)
                        : port2.Point.DistanceTo(nodes[0].Point) < port1.Point.DistanceTo(nodes[0].Point);
                    PipePort first = reversed ? port2 : port1, last = reversed ? port1 : port2;
                    // The tangent length is tan(angle/2) × radius; for example, a 90° bend of
                    // radius 150 mm gives 150 mm. A missing angle or radius gives 0.
                    var list = nodes.Select((nd, i) => { IsoNode n = NewNode($"B:{p.Id}:{i + 1}", IsoNodeKind.Bend, nd.Point, p); n.TangentMm = Math.Tan((nd.AngleDeg ?? 0) / 2 * Math.PI / 180) * (nd.RadiusMm ?? 0); return n; }).ToList();
                    _cornerNode[(p.Id, first.Index)] = list[0];
                    _cornerNode[(p.Id, last.Index)] = list[^1];
                    // Each straight leg between consecutive bend nodes becomes its own run, owned
                    // by the bent pipe.
                    for (int i = 0; i + 1 < list.Count; i++) { var leg = new IsoRun(list[i], list[i + 1]) { LegOwner = p }; leg.Path.Add(list[i].Position); leg.Path.Add(list[i + 1].Position); AddRun(leg); }
                    break;
                }
            }
        }

        private static string PcfCode(PipePort a, PipePort b)
        {
            string code = PcfBuilder.EndCode(a), other = PcfBuilder.EndCode(b);
            // A butt-weld end leaves the joint type to the other end.
            return code == "BW" ? other : code;
        }

        private IsoNode FreeNode(PipeComponent p, PipePort port)
        {
            string key = $"F:{p.Id}:{port.Index}";
            if (!_free.TryGetValue(key, out IsoNode? n))
            { _free[key] = n = NewNode(key, IsoNodeKind.Free, port.Point, p); n.Site = _outside.Contains((p.Id, port.Index)); }
            return n;
        }

        private void AddRun(IsoRun run) { _sk.Runs.Add(run); run.A.Runs.Add(run); run.B.Runs.Add(run); }

        private void StartRunsFrom(PipeComponent corner)
        {
            foreach (PipePort port in corner.Ports.OrderBy(p => p.Index))
            {
                if (!_cornerNode.TryGetValue((corner.Id, port.Index), out IsoNode? corn)) continue;
                if (_done.Contains((corner.Id, port.Index))) continue;
                _done.Add((corner.Id, port.Index));
                var run = new IsoRun(corn, corn) { OwnerA = corner, PortA = port.Index };
                run.Path.Add(corn.Position);
                run.Path.Add(port.Point);
                Follow(run, corner, port);
                AddRun(run);
            }
        }

        /// <summary>Follows from <paramref name="fromPort"/> of <paramref name="from"/> until a corner or the spool edge.</summary>
        private void Follow(IsoRun run, PipeComponent from, PipePort fromPort)
        {
            (string Id, int Port) at = (from.Id, fromPort.Index);
            (PipeComponent Part, PipePort Port) enterby = (from, fromPort);
            for (; ; )
            {
                // No link beyond this port means the spool ends here, so the run closes on a free
                // node at the last part's port.
                if (!_link.TryGetValue(at, out (string, int) next)) { IsoNode f = FreeNode(enterby.Part, enterby.Port); run.B = f; run.Path.Add(f.Position); return; }
                PipeComponent via = _parts[next.Item1];
                PipePort exit = via.Ports.First(x => x.Index == next.Item2), entry = enterby.Part.Ports.First(x => x.Index == at.Port);

                // Butt-welded and socket-welded joints are marked on the run; at a
                // sleeve the mark sits on the sleeve's end.
                string pcf = PcfCode(entry, exit);
                // Only butt- and socket-welded joints get a mark. When neither side is a sleeve,
                // the mark sits halfway between the two touching ports.
                if (pcf is "BW" or "SW")
                    run.Joints.Add(
                        enterby.Part.Kind == PipeKind.Sleeve ? entry.Point :
                        via.Kind     == PipeKind.Sleeve ? exit.Point :
                        Vec3.Lerp(entry.Point, exit.Point, .5));

                // Reaching a port that owns a corner node ends the run. The port is marked done so
                // StartRunsFrom does not trace the same run back from that corner.
                if (_cornerNode.TryGetValue((via.Id, next.Item2), out IsoNode? corner))
                { _done.Add((via.Id, next.Item2)); run.B = corner; run.OwnerB = via; run.PortB = next.Item2; run.Path.Add(exit.Point); run.Path.Add(corner.Position); return; }
                // A part already walked by another run closes this run on a free node, which stops
                // two runs claiming the same pipe and stops a ring of pipe from looping forever.
                if (!_visited.Add(via.Id)) { IsoNode f = FreeNode(enterby.Part, enterby.Port); run.B = f; run.Path.Add(f.Position); return; }

                // A straight in-line part: a pipe, a stub, a sleeve, a flange, …
                PipePort? other = via.Ports.FirstOrDefault(x => x.Index != next.Item2);
                run.Path.Add(exit.Point);
                if (other is null) { run.Items.Add(new IsoRunItem(via, next.Item2, 0, 0)); IsoNode f = FreeNode(via, exit); run.B = f; run.Path.Add(f.Position); return; }
                run.Items.Add(new IsoRunItem(via, next.Item2, 0, 0));
                run.Path.Add(other.Point);
                at = (via.Id, other.Index);
                enterby = (via, other);
            }
        }

        private void StartFreeChain(PipeComponent p)
        {
            if (_visited.Contains(p.Id)) return;
            // A chain starts at a port with no link; when every port is linked the chain is a
            // closed ring and is skipped.
            PipePort? startPort = p.Ports.FirstOrDefault(x => !_link.ContainsKey((p.Id, x.Index)));
            if (startPort is null) { /* a loop of pipe with no corner — rare */ return; }
            _visited.Add(p.Id);
            IsoNode start = FreeNode(p, startPort);
            var run = new IsoRun(start, start);
            run.Path.Add(start.Position);
            run.Path.Add(startPort.Point);
            run.Items.Add(new IsoRunItem(p, startPort.Index, 0, 0));
            PipePort? other = p.Ports.FirstOrDefault(x => x.Index != startPort.Index);
            // A part with a single port yields no run, though its free node is still kept until
            // Finish.
            if (other is null) return;
            run.Path.Add(other.Point);
            Follow(run, p, other);
            AddRun(run);
        }

        /// <summary>
        /// Where a branch pipe is tapped into a run, the run is cut there and the
        /// branch's free end becomes the tap node.
        /// </summary>
        private void SplitAtTaps()
        {
            foreach (PipeTap tap in _net.Taps)
            {
                if (!_parts.TryGetValue(tap.Host, out PipeComponent? host) || !_parts.TryGetValue(tap.Branch, out PipeComponent? branch)) continue;
                if (host.Kind is not (PipeKind.Pipe or PipeKind.BentPipe)) continue;
                if (branch.Kind is not (PipeKind.Pipe or PipeKind.BentPipe)) continue;
                // The tap node is the branch's free end, and only when exactly one run ends there.
                if (!_free.TryGetValue($"F:{tap.Branch}:{tap.BranchPort}", out IsoNode? at) || at.Runs.Count != 1) continue;
                // A pipe cut at an earlier tap is on both halves; the half the tap lies on is taken.
                IsoRun? run = host.Kind == PipeKind.Pipe
                    ? _sk.Runs.FirstOrDefault(r => r.Items.Any(i => i.Component.Id == host.Id) && r.T(tap.Point) is > .001 and < .999)
                    : BentPipeRunAt(host, tap.Point);
                if (run is null) continue;
                double s = run.T(tap.Point);
                // A tap within the first or last thousandth of the run's parameter is taken as
                // sitting on a node, so no near-zero-length half is cut off; the same bound keeps
                // the divisions by s and 1 - s in Split away from zero.
                if (s is <= .001 or >= .999) continue;
                at.Kind = IsoNodeKind.Tap;
                at.Key = "K:" + tap.Host + ":" + tap.Branch;
                at.Position = tap.Point;
                // The branch run is extended to the tap point, at the end of its path where the
                // node is, and its items placed again, because its end node has moved.
                if (at.Runs[0].A == at) at.Runs[0].Path.Insert(0, tap.Point); else at.Runs[0].Path.Add(tap.Point);
                PlaceItems(at.Runs[0]);
                Split(run, at, s);
            }
        }

        /// <summary>
        /// A tap on a bent pipe lies on one of its runs; the run of that pipe whose
        /// straight line passes nearest to the point is taken.
        /// </summary>
        private IsoRun? BentPipeRunAt(PipeComponent bent, Vec3 point)
        {
            IsoRun? best = null;
            // Only a run whose line passes within 1 unit of the tap point can be picked.
            double d = 1;
            foreach (IsoRun r in _sk.Runs)
            {
                if (!(r.OwnerA?.Id == bent.Id || r.OwnerB?.Id == bent.Id || r.LegOwner?.Id == bent.Id || r.Items.Any(i => i.Component.Id == bent.Id)))
                    continue;
                Vec3 seg = r.B.Position - r.A.Position;
                double l = seg.Dot(seg);
                if (l < 1e-9) continue;
                double u = (point - r.A.Position).Dot(seg) / l;
                // The foot of the perpendicular must fall strictly inside the segment, using the
                // same end bound as SplitAtTaps.
                if (u is <= .001 or >= .999) continue;
                double e = point.DistanceTo(r.A.Position + seg * u);
                if (e < d) { d = e; best = r; }
            }
            return best;
        }

        /// <summary>Cuts a run in two at a point, sharing its placements between the halves.</summary>
        private void Split(IsoRun run, IsoNode at, double s)
        {
            var r0 = new IsoRun(run.A, at) { OwnerA = run.OwnerA, PortA = run.PortA };
            var r1 = new IsoRun(at, run.B) { OwnerB = run.OwnerB, PortB = run.PortB };
            foreach (IsoRunItem it in run.Items)
            {
                // An item straddling s goes to both halves. Its ends are rescaled into each half's
                // own parameter: with s = 0.4, an item at 0.2..0.6 becomes 0.5..1 on the first
                // half and 0..0.333 on the second.
                if (it.T0 < s) { IsoRunItem c = it.Clone(); c.EntryT = Math.Min(it.EntryT / s, 1); c.ExitT = Math.Min(it.ExitT / s, 1); r0.Items.Add(c); }
                if (it.T1 > s) { IsoRunItem c = it.Clone(); c.EntryT = Math.Max((it.EntryT - s) / (1 - s), 0); c.ExitT = Math.Max((it.ExitT - s) / (1 - s), 0); r1.Items.Add(c); }
            }
            // Path points and weld marks are shared out by their parameter on the uncut run, so
            // this has to run before the old run is detached; a point exactly at s stays on the
            // first half.
            foreach (Vec3 p in run.Path) (run.T(p) <= s ? r0 : r1).Path.Add(p);
            foreach (Vec3 j in run.Joints) (run.T(j) <= s ? r0 : r1).Joints.Add(j);
            r0.Path.Add(at.Position);
            r1.Path.Insert(0, at.Position);
            run.A.Runs.Remove(run); run.B.Runs.Remove(run); _sk.Runs.Remove(run);
            AddRun(r0); AddRun(r1);
        }

        /// <summary>Each component's own ends, in this run's parametre.</summary>
        private static void PlaceItems(IsoRun run)
        {
            foreach (IsoRunItem it in run.Items)
            {
                PipeComponent c = it.Component;
                PipePort enter = c.Ports.First(x => x.Index == it.EntryPort);
                PipePort exit = c.Ports.FirstOrDefault(x => x.Index != it.EntryPort) ?? enter;
                it.EntryT = Math.Clamp(run.T(enter.Point), 0, 1);
                it.ExitT = Math.Clamp(run.T(exit.Point), 0, 1);
            }
        }

        private void Finish()
        {
            // Runs between the same two nodes get a numbered suffix so that every
            // run key is unique; nodes left without runs are dropped.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Runs are keyed in ordinal order of their node pair, so the numbered suffixes come
            // out the same on every build.
            foreach (IsoRun r in _sk.Runs.OrderBy(r => string.CompareOrdinal(r.A.Key, r.B.Key) <= 0 ? r.A.Key + "|" + r.B.Key : r.B.Key + "|" + r.A.Key, StringComparer.Ordinal))
            {
                string a = r.A.Key, b = r.B.Key;
                // The pair is put in order first, so a run keeps the same key whichever way it was
                // traced.
                string k = "R:" + (string.CompareOrdinal(a, b) <= 0 ? a + "~" + b : b + "~" + a);
                counts[k] = counts.TryGetValue(k, out int c) ? c + 1 : 1;
                r.Key = counts[k] == 1 ? k : k + "#" + counts[k];
            }
            // Nodes are removed last, after splits have moved runs onto tap nodes.
            _sk.Nodes.RemoveAll(n => n.Runs.Count == 0);
        }
    }
}
