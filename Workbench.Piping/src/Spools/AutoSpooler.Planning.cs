using Workbench.Piping.Model;

namespace Workbench.Piping.Spools;

public static partial class AutoSpooler
{
    // ---------- the planning pass ----------

    private static void Split(List<PipeComponent> group, Dictionary<string, SortedSet<string>> adjacent,
        AutoSpoolRules rules, List<List<PipeComponent>> regions, ref int tooBig)
    {
        var byId = group.ToDictionary(p => p.Id, StringComparer.Ordinal);
        var remaining = new SortedSet<string>(group.Select(p => p.Id), StringComparer.Ordinal);
        var pieces = new List<List<PipeComponent>>();

        // Each pass removes at least its start part, so the loop ends.
        while (remaining.Count > 0)
        {
            // Start at the remaining part with the fewest remaining neighbours (an end of the
            // remainder), then smallest id.
            var start = remaining
                .OrderBy(id => adjacent[id].Count(remaining.Contains))
                .ThenBy(id => id, StringComparer.Ordinal)
                .First();

            var region = new List<PipeComponent>();
            var box = new Box3();
            double weight = 0;
            var queue = new Queue<string>();
            var inRegion = new HashSet<string>(StringComparer.Ordinal) { start };
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                var part = byId[id];
                var nextBox = box.With(part);
                var nextWeight = weight + (part.WeightKg ?? 0);

                // MaxParts, MaxWeightKg and MaxSpanMm are all inclusive; a missing weight counts
                // as zero.
                var fits = region.Count + 1 <= rules.MaxParts
                    && nextWeight <= rules.MaxWeightKg
                    && nextBox.Diagonal <= rules.MaxSpanMm;

                // First member is taken whatever its size — an oversize part must be somewhere,
                // and stranding it as its own one-part room is still placement, not loss.
                if (fits || region.Count == 0)
                {
                    // Counted only for a first member that breaks a limit on its own.
                    if (!fits) tooBig++;
                    region.Add(part);
                    box = nextBox;
                    weight = nextWeight;
                    remaining.Remove(id);

                    // Neighbours are queued only once per region; a part rejected for size stays
                    // in remaining for a later region.
                    foreach (var next in adjacent[id])
                        if (remaining.Contains(next) && inRegion.Add(next)) queue.Enqueue(next);
                }
            }

            // Seam bias: a region of four or more parts that still borders the remainder is cut
            // back, within its last two fifths, so that it ends on a pipe run or a union.
            if (region.Any(p => adjacent[p.Id].Any(remaining.Contains)) && region.Count >= 4)
            {
                // For a 10-part region the tail starts at index 10 - 4 = 6, so the cut is searched
                // from index 9 down to 6; index 0 is never cut.
                var tail = region.Count - Math.Max(1, region.Count * 2 / 5);
                for (var i = region.Count - 1; i >= tail && i >= 1; i--)
                {
                    if (region[i].Kind is not (PipeKind.Pipe or PipeKind.Union)) continue;
                    // Parts after the chosen seam return to remaining and are regioned again on a
                    // later pass.
                    for (var j = region.Count - 1; j > i; j--) { remaining.Add(region[j].Id); region.RemoveAt(j); }
                    break;
                }
            }

            pieces.Add(region);
        }

        // Runt absorption: any region of at most two parts joins the smallest
        // neighbouring region whose union still passes the rules. Passes repeat to a fixed point.
        var changed = true;
        while (changed)
        {
            changed = false;
            // Smallest runts go first; the break after any merge rebuilds this list, since pieces
            // has changed.
            foreach (var small in pieces.Where(r => r.Count <= 2).OrderBy(r => r.Count).ThenBy(r => r.Min(x => x.Id), StringComparer.Ordinal).ToList())
            {
                var ids = small.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
                // A host must touch the runt through an adjacency edge and stay within all three
                // limits after the merge.
                var host = pieces
                    .Where(r => !ReferenceEquals(r, small) && r.Any(x => adjacent[x.Id].Any(ids.Contains)))
                    .Where(r => Fits(r.Concat(small), rules))
                    .OrderBy(r => r.Count).ThenBy(r => r.Min(x => x.Id), StringComparer.Ordinal).FirstOrDefault();
                if (host is null) continue;
                host.AddRange(small);
                pieces.Remove(small);
                changed = true;
                break;
            }
        }

        regions.AddRange(pieces);
    }

    /// <summary>Would these parts pass the balance rules as one region?</summary>
    private static bool Fits(IEnumerable<PipeComponent> parts, AutoSpoolRules rules)
    {
        var list = parts.ToList();
        var box = new Box3();
        foreach (var p in list) box = box.With(p);
        return list.Count <= rules.MaxParts
            && list.Sum(p => p.WeightKg ?? 0) <= rules.MaxWeightKg
            && box.Diagonal <= rules.MaxSpanMm;
    }

    // ---------- naming ----------

    /// <summary>Reduce a system path to one token: last segment, squashed to a safe character set.</summary>
    private static string LineOf(PipeComponent part)
    {
        var raw = part.System;
        if (string.IsNullOrWhiteSpace(raw)) return "AUTO";
        var token = raw.Split('/').Select(s => s.Trim()).LastOrDefault(s => s.Length > 0) ?? "AUTO";
        // Every character other than letters, digits, '-' and '_' becomes '-', so "Plant/Cooling
        // Water" yields "Cooling-Water".
        return new string(token.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
    }

    /// <summary>A 3-dimensional bounding box over port points.</summary>
    private readonly record struct Box3(double X0, double Y0, double Z0, double X1, double Y1, double Z1, bool Any)
    {
        /// <summary>
        /// An empty box has Any false and a zero diagonal; the first With replaces its placeholder
        /// corners.
        /// </summary>
        public Box3() : this(0, 0, 0, 0, 0, 0, false) { }

        public Box3 With(PipeComponent part)
        {
            // Sentinels let the first part's ports set the corners outright; a part with no ports
            // would leave them at the extremes.
            double x0 = Any ? X0 : double.MaxValue, y0 = Any ? Y0 : double.MaxValue, z0 = Any ? Z0 : double.MaxValue;
            double x1 = Any ? X1 : double.MinValue, y1 = Any ? Y1 : double.MinValue, z1 = Any ? Z1 : double.MinValue;
            foreach (var port in part.Ports)
            {
                x0 = Math.Min(x0, port.Point.X); y0 = Math.Min(y0, port.Point.Y); z0 = Math.Min(z0, port.Point.Z);
                x1 = Math.Max(x1, port.Point.X); y1 = Math.Max(y1, port.Point.Y); z1 = Math.Max(z1, port.Point.Z);
            }
            return new Box3(x0, y0, z0, x1, y1, z1, true);
        }

        public double Diagonal => Any ? Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0) + (Z1 - Z0) * (Z1 - Z0)) : 0;
    }
}
