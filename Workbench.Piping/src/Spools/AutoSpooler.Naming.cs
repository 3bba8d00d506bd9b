using Workbench.Piping.Model;

namespace Workbench.Piping.Spools;

public static partial class AutoSpooler
{
    /// <summary>Name the regions. Each region takes its most common line, a running serial per line — deterministic across replays and independent of the host's culture (serials print through the invariant culture).</summary>
    private static List<SpoolSummary> Name(List<List<PipeComponent>> regions, SpoolSet current)
    {
        var taken = new HashSet<string>(current.Spools.Select(s => s.Name), StringComparer.Ordinal);
        var serialOf = new Dictionary<string, int>(StringComparer.Ordinal);
        var named = new List<SpoolSummary>();

        // Ties on count pick the ordinal-first line; regions are then ordered by line, rounded
        // mean X and Y, and smallest id, so serials follow position.
        var ordered = regions
            .Select(r => (Region: r,
                Line: r.GroupBy(LineOf).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).First().Key,
                X: r.SelectMany(p => p.Ports).Average(q => q.Point.X),
                Y: r.SelectMany(p => p.Ports).Average(q => q.Point.Y)))
            .OrderBy(x => x.Line, StringComparer.Ordinal)
            .ThenBy(x => Math.Round(x.X))
            .ThenBy(x => Math.Round(x.Y))
            .ThenBy(x => x.Region.Min(p => p.Id), StringComparer.Ordinal);

        foreach (var (region, line, _, _) in ordered)
        {
            string name;
            do
            {
                // Serials run per line, and a name taken by an existing spool still consumes its
                // serial.
                serialOf[line] = serialOf.GetValueOrDefault(line) + 1;
                name = $"{line}.{serialOf[line].ToString("000", System.Globalization.CultureInfo.InvariantCulture)}";
            } while (!taken.Add(name));   // an existing name is stepped over, never overwritten

            named.Add(new SpoolSummary(name, region.OrderBy(p => p.Id, StringComparer.Ordinal).ToList()) { Proposed = true });
        }

        return named;
    }
}
