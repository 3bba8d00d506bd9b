using Workbench.Piping.Model;

namespace Workbench.Piping.Spools;

/// <summary>Proposes spools for the unassigned part of a piping model.</summary>
/// <remarks>
/// <para>
/// <c>AutoSpooler</c> takes whatever the active spool set holds unassigned and proposes <i>regions</i>
/// of it: connected runs, each bounded by the rules (<see cref="AutoSpoolRules"/>), each named by
/// its line. Every pipe part is assigned at most one spool per proposal — the same rule
/// <see cref="SpoolSet"/> keeps everywhere.
/// </para>
/// <para>
/// <b>Scope:</b> the regioner works only from <b>connections</b> and <b>taps</b> — the explicit,
/// declared graph. No proximity welding is done. With <see cref="AutoSpoolRules.CutAtSleeves"/> on,
/// a sleeve is walked through only at the lowest port it is connected at. Parts that are not
/// eligible stay behind as the left-over — visible in the report, never silently merged.
/// </para>
/// </remarks>
public static partial class AutoSpooler
{
    /// <summary>
    /// Propose regions for every assignable (pipe, not unit) part still unassigned in <paramref name="current"/>.
    /// </summary>
    public static AutoSpoolResult Propose(PipeNetwork network, SpoolSet current, AutoSpoolRules? rules = null, SpoolEdits? edits = null)
    {
        // Defaults apply per call; a null rules or edits argument behaves as an all-default rule
        // set and no operator moves.
        rules ??= new AutoSpoolRules();
        edits ??= SpoolEdits.Empty;
        // A set with no unassigned summary is read as having nothing to spool, so eligible and
        // left-over both start empty.
        var unassigned = current.Unassigned?.Parts ?? Array.Empty<PipeComponent>();

        // Eligible roster: parts with ports (regionable by connectivity). Weldments AND already
        // regioned units are left out — a fabricated unit is not re-cut by a later pass.
        var eligible = unassigned
            .Where(p => p.Kind is not (PipeKind.Other or PipeKind.Equipment) && p.HasPorts)
            .ToList();

        // The remainder of the unassigned is the left-over.
        var left = unassigned.Where(p => !eligible.Contains(p)).ToList();

        // With nothing eligible and no moves, every unassigned part is returned as the left-over
        // and the oversize count is zero.
        if (eligible.Count == 0 && edits.IsEmpty) return new AutoSpoolResult(Array.Empty<SpoolSummary>(), left, 0);

        // Ids must be unique among eligible parts; a duplicate id makes ToDictionary throw.
        var byId = eligible.ToDictionary(p => p.Id, StringComparer.Ordinal);

        // Adjacency over the explicit graph, restricted to eligible parts. When the sleeve rule is
        // on, a connection end at a sleeve is a walkable edge only at the lowest port that sleeve
        // is connected at.
        var adjacent = eligible.ToDictionary(p => p.Id, _ => new SortedSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);

        // Lowest connected port per eligible sleeve.
        var sleevePort = new Dictionary<string, int>(StringComparer.Ordinal);
        // Records, for each eligible sleeve, the smallest port number seen on any connection end;
        // ends at ineligible parts are ignored.
        void Witness(string id, int port)
        {
            var component = byId.TryGetValue(id, out var part) ? part : null;
            if (component?.Kind == PipeKind.Sleeve)
                sleevePort[id] = sleevePort.TryGetValue(id, out var known) ? Math.Min(known, port) : port;
        }
        // Parts that are not sleeves (or sleeves never witnessed) always pass; a sleeve passes
        // only at its lowest port, so for ports 1 and 2 only connections at port 1 become edges.
        bool Through(string id, int port) => !sleevePort.TryGetValue(id, out var lowest) || port == lowest;

        // The sleeve table must be complete before any edge is tested, hence a separate first pass
        // over all connections.
        if (rules.CutAtSleeves)
            foreach (var connection in network.Connections)
            {
                Witness(connection.A, connection.PortA);
                Witness(connection.B, connection.PortB);
            }

        foreach (var connection in network.Connections)
        {
            // Edges to parts outside the eligible roster are dropped, so a region never reaches
            // across an assigned or ineligible part.
            if (!byId.ContainsKey(connection.A) || !byId.ContainsKey(connection.B)) continue;
            // Both ends are tested, so a sleeve-to-sleeve connection needs each sleeve's lowest
            // port.
            if (!Through(connection.A, connection.PortA) || !Through(connection.B, connection.PortB)) continue;
            adjacent[connection.A].Add(connection.B);
            adjacent[connection.B].Add(connection.A);
        }

        // Taps are read as the edge they declare: host run ↔ branch end.
        foreach (var tap in network.Taps)
        {
            // Taps skip the sleeve rule entirely; a tap on a sleeve joins it regardless of port.
            if (!byId.ContainsKey(tap.Branch) || !byId.ContainsKey(tap.Host)) continue;
            adjacent[tap.Branch].Add(tap.Host);
            adjacent[tap.Host].Add(tap.Branch);
        }

        // Connected components of the graph, each split into regions.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var regions = new List<List<PipeComponent>>();
        int tooBig = 0;

        // Ordinal id order fixes which part seeds each component, keeping the proposal the same
        // across runs.
        foreach (var component in eligible.OrderBy(p => p.Id, StringComparer.Ordinal))
        {
            // Marking parts seen on push rather than pop keeps each part in exactly one group.
            if (!seen.Add(component.Id)) continue;
            var group = new List<PipeComponent>();
            var stack = new Stack<string>();
            stack.Push(component.Id);
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                group.Add(byId[id]);
                foreach (var next in adjacent[id])
                    if (seen.Add(next)) stack.Push(next);
            }
            // Split appends its regions to the shared list and counts oversize first members into
            // tooBig.
            Split(group, adjacent, rules, regions, ref tooBig);
        }

        // Naming happens before edits, so operator moves keep the generated names and only add new
        // ones.
        var proposed = Name(regions, current);

        // The operator's moves, on the proposal — the model is never touched.
        if (!edits.IsEmpty) (proposed, left) = ApplyEdits(proposed, left, current, edits);

        return new AutoSpoolResult(proposed, left, tooBig);
    }

    /// <summary>The operator's moves applied ON the proposal (never on the model): a moved part
    /// leaves its old region; a move without a target returns it to the left-over; a move onto
    /// the name of an existing spool is refused. Regions emptied by the moves are dropped.</summary>
    private static (List<SpoolSummary> Proposed, List<PipeComponent> Left) ApplyEdits(
        List<SpoolSummary> proposed, List<PipeComponent> left, SpoolSet current, SpoolEdits edits)
    {
        // Names of spools already in the set; a move onto any of them is skipped.
        var known = current.Spools.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        // Moves are looked up against the whole unassigned roster, so ineligible left-over parts
        // can be moved into a region too.
        var model = (current.Unassigned?.Parts ?? Array.Empty<PipeComponent>()).ToDictionary(p => p.Id, StringComparer.Ordinal);
        var regions = proposed.ToDictionary(s => s.Name, s => s.Parts.ToList(), StringComparer.Ordinal);
        var edited = new HashSet<string>(StringComparer.Ordinal);   // operator-named targets
        var leftOver = left.ToList();

        foreach (var (id, target) in edits.Moves)
        {
            // An id not among the unassigned parts is ignored silently.
            if (!model.TryGetValue(id, out var part)) continue;     // a part the model no longer holds moves nowhere
            if (target is not null && known.Contains(target)) continue;   // an existing spool: refuse, the part stays
            // Removing from every region and from the left-over keeps each part in one place even
            // if it was moved earlier in the same list.
            foreach (var region in regions.Values) region.RemoveAll(p => p.Id == id);
            leftOver.RemoveAll(p => p.Id == id);
            if (target is null) leftOver.Add(part);
            else
            {
                // A target name not yet proposed creates a new region under exactly that name.
                if (!regions.TryGetValue(target, out var into)) regions[target] = into = new List<PipeComponent>();
                into.Add(part);
                edited.Add(target);
            }
        }

        // Regions emptied by moves are dropped here; all surviving regions stay flagged Proposed,
        // and Edited only if they received a move.
        var list = regions.Where(kv => kv.Value.Count > 0)
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new SpoolSummary(kv.Key, kv.Value.OrderBy(p => p.Id, StringComparer.Ordinal).ToList()) { Proposed = true, Edited = edited.Contains(kv.Key) })
            .ToList();
        return (list, leftOver.OrderBy(p => p.Id, StringComparer.Ordinal).ToList());
    }

    /// <summary>The next free name for a fresh region derived from <paramref name="like"/> (its
    /// line, or AUTO without one), independent of geometry.
    /// Empty <paramref name="takenNames"/> is fine.</summary>
    public static string NewName(IEnumerable<string> takenNames, PipeComponent? like)
    {
        // With no sample part the prefix is AUTO, e.g. AUTO.001 on an empty taken list.
        var line = like is null ? "AUTO" : LineOf(like);
        var taken = new HashSet<string>(takenNames, StringComparer.Ordinal);
        // Serials start at 1 and print as three digits minimum, so the 1000th becomes X.1000; the
        // loop ends because taken is finite.
        for (var serial = 1; ; serial++)
        {
            var name = $"{line}.{serial.ToString("000", System.Globalization.CultureInfo.InvariantCulture)}";
            if (!taken.Contains(name)) return name;
        }
    }

    /// <summary>The proposal folded into the set: previous spools kept as before, proposed spools
    /// added, neighbours recorded, the auto-left-over left behind.</summary>
    public static SpoolSet Apply(PipeNetwork network, SpoolSet current, AutoSpoolRules? rules = null, SpoolEdits? edits = null)
    {
        var proposal = Propose(network, current, rules, edits);
        // Nothing proposed and the whole unassigned roster left over means no change, so the
        // original set object is returned.
        if (proposal.Proposed.Count == 0 && proposal.Left.Count == (current.Unassigned?.Parts.Count ?? 0))
            return current;   // nothing eligible, nothing to move: the honest answer is the model as it was

        // Existing spools are rebuilt as plain summaries, so their Proposed and Edited flags are
        // not carried over.
        var spools = current.Spools.Select(s => new SpoolSummary(s.Name, s.Parts)).Concat(proposal.Proposed)
            .OrderBy(s => s.Name, StringComparer.Ordinal).ToList();

        // Neighbouring spools: any two spools joined directly by a connection.
        var spoolOf = new Dictionary<string, string>(StringComparer.Ordinal);
        // A part id appearing in two spools ends up mapped to the one sorted last by name.
        foreach (var s in spools)
            foreach (var p in s.Parts) spoolOf[p.Id] = s.Name;
        var adjacent = spools.ToDictionary(s => s.Name, _ => new SortedSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
        // Only connections count for neighbours, not taps, and a connection inside one spool is
        // skipped.
        foreach (var c in network.Connections)
            if (spoolOf.TryGetValue(c.A, out var a) && spoolOf.TryGetValue(c.B, out var b) && a != b)
            { adjacent[a].Add(b); adjacent[b].Add(a); }
        foreach (var s in spools) s.Neighbours = adjacent[s.Name].ToList();

        // An empty left-over is stored as no unassigned summary at all.
        var unassigned = proposal.Left.Count == 0 ? null : new SpoolSummary(null, proposal.Left);

        return new SpoolSet(spools, unassigned);
    }
}
