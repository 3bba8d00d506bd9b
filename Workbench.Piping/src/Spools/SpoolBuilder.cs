using Workbench.Piping.Model;

namespace Workbench.Piping.Spools;

/// <summary>
/// Groups parts by spool and reads the connections that join them.
///
/// <para>A design records which spool each part belongs to, so that a fabricator
/// can make it in a shop and match it to its neighbours on site, and this is that
/// reading, taken over the raw parts.</para>
/// </summary>
public static class SpoolBuilder
{
    public static SpoolSet Group(PipeNetwork network)
    {
        // Ordinal comparison makes spool names case-sensitive: "S1" and "s1" are separate spools.
        var groups = new Dictionary<string, List<PipeComponent>>(StringComparer.Ordinal);
        var unassigned = new List<PipeComponent>();
        var spoolOf = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var component in network.Components)
        {
            // Blank or whitespace-only names count as no spool rather than as a spool named by
            // spaces.
            if (string.IsNullOrWhiteSpace(component.SpoolName))
            {
                unassigned.Add(component);
                continue;
            }

            // Trimmed so that " S1" and "S1" land in the same spool.
            var name = component.SpoolName!.Trim();
            if (!groups.TryGetValue(name, out var list))
            {
                groups[name] = list = new List<PipeComponent>();
            }

            list.Add(component);
            // If two components share an Id, the later one's spool replaces the earlier one here.
            spoolOf[component.Id] = name;
        }

        // What touches what, between different spools.
        var neighbours = groups.Keys.ToDictionary(k => k, _ => new SortedSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
        foreach (var connection in network.Connections)
        {
            // Connections touching an unassigned part, or joining parts of the same spool, add no
            // neighbour.
            if (spoolOf.TryGetValue(connection.A, out var a)
                && spoolOf.TryGetValue(connection.B, out var b)
                && a != b)
            {
                neighbours[a].Add(b);
                neighbours[b].Add(a);
            }
        }

        // Ordinal name order here is the order SpoolSet promises for its Spools list.
        var spools = groups
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv =>
            {
                var summary = new SpoolSummary(kv.Key, kv.Value);
                summary.Neighbours = neighbours[kv.Key].ToList();
                return summary;
            })
            .ToList();

        // Null rather than an empty summary, so callers can test for the absence of unassigned
        // parts directly.
        var none = unassigned.Count > 0 ? new SpoolSummary(null, unassigned) : null;

        return new SpoolSet(spools, none);
    }
}
