using System.Globalization;
using System.Text.RegularExpressions;

namespace Workbench.Core.Review;

/// <summary>
/// One row of the revision comparison.
/// </summary>
/// <param name="BaseLabel">Label in the base model, 0 for an Added item.</param>
/// <param name="NewLabel">Label in the new model, 0 for a Removed item.</param>
public sealed record DiffItem(
    DiffKind Kind,
    string Name,
    string StockName,
    string? GlobalId,
    int BaseLabel,
    int NewLabel,
    double MovedMm,
    IReadOnlyList<PropertyChange> Changes,
    string MatchedBy);

/// <summary>The result of a revision comparison.</summary>
public sealed class ModelDiffResult
{
    public ModelDiffResult(IReadOnlyList<DiffItem> items, int baseCount, int newCount, int unchanged)
    {
        Items = items;
        BaseCount = baseCount;
        NewCount = newCount;
        Unchanged = unchanged;
    }

    public IReadOnlyList<DiffItem> Items { get; }
    public int BaseCount { get; }
    public int NewCount { get; }
    public int Unchanged { get; }

    public int Count(DiffKind kind) => Items.Count(i => i.Kind == kind);
}

/// <summary>
/// Compares the model a document was started from with the model it was
/// revised into.
///
/// <para>Every item is accounted for: it is in the result as <b>Added,
/// Removed, Changed or Moved</b>, or counted as unchanged.</para>
///
/// <para>A pair is <i>Moved</i> when its centre point, start point or end
/// point travelled more than <see cref="MoveToleranceMm"/>; otherwise it is
/// <i>Changed</i> when any other parameter differs.</para>
///
/// <para>Two pipes can share a name, a length and an end vector and sit at
/// two different places. Name-only matching re-pointed one of them between
/// documents and called it a move. <b>No duplicate weakens another first:
/// a pair matched by its GlobalId does not release its old name to be
/// matched a second time in pass 2.</b></para>
/// </summary>
public static class ModelDiff
{
    /// <summary>A match at least this far apart has <i>moved</i>.</summary>
    public const double MoveToleranceMm = 1.0;

    // Keys that hold a position. Those are compared by Moved, not as text.
    static readonly Regex PositionKey = new(
        @"(?i)(point|^[xyz]$|^(start|end) point [xyz]$)",
        RegexOptions.Compiled);

    /// <summary>
    /// The numeric groups are parsed with the invariant culture, so a comma is never read as a
    /// decimal separator.
    /// </summary>
    static readonly Regex Coordinates = new(
        @"x\s*=\s*(?<x>[-+0-9.eE]+)\s*,\s*y\s*=\s*(?<y>[-+0-9.eE]+)\s*,\s*z\s*=\s*(?<z>[-+0-9.eE]+)",
        RegexOptions.Compiled);

    public static ModelDiffResult Compare(IReadOnlyList<DiffElement> old, IReadOnlyList<DiffElement> current)
    {
        var items = new List<DiffItem>();
        int unchanged = 0;

        // ---- pass 1: GlobalId, exact, unambiguous ----
        var newById = new Dictionary<string, DiffElement>(StringComparer.Ordinal);
        foreach (var e in current)
        {
            if (!string.IsNullOrEmpty(e.GlobalId))
                newById.TryAdd(e.GlobalId, e);
        }

        var matched = new List<(DiffElement O, DiffElement N, string By)>();
        var newTaken = new HashSet<DiffElement>();
        var unmatched = new List<DiffElement>();

        foreach (var o in old)
        {
            // Pass 1 pairs by GlobalId. When two new elements share an id, only the first is
            // indexed, and when two old elements share one, only the first gets the pair; the
            // second fails newTaken.Add and falls through to name matching.
            if (!string.IsNullOrEmpty(o.GlobalId) && newById.TryGetValue(o.GlobalId, out var n) && newTaken.Add(n))
                matched.Add((o, n, "GlobalId"));
            else
                unmatched.Add(o);
        }

        // ---- pass 2: name + stock type, only where both sides are unambiguous ----
        string Key(DiffElement e) => e.Name + "|" + e.StockName;

        // Match by name only where it names exactly one element on each
        // side. A pair already matched by GlobalId has taken its NEW element
        // and is not on offer here — so weakening a duplicate never strips
        // the name from a pair that did not need it, and never lets one
        // pipe's name split another that shares it.
        var newByName = current.Where(e => !newTaken.Contains(e))
            .Where(e => e.Name.Length > 0)
            .GroupBy(Key)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        // Only unmatched old elements are grouped, so a name that pass 1 already settled cannot
        // make another old element's name look ambiguous here.
        var oldByName = unmatched.Where(e => e.Name.Length > 0)
            .GroupBy(Key)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        var stillUnmatched = new List<DiffElement>();
        foreach (var o in unmatched)
        {
            // An old element is paired by name only when its name|stock key is unique among the
            // unmatched old elements and among the untaken new ones. An empty name never matches.
            if (o.Name.Length > 0
                && oldByName.TryGetValue(Key(o), out var seen) && ReferenceEquals(seen, o)
                && newByName.TryGetValue(Key(o), out var n) && newTaken.Add(n))
            {
                matched.Add((o, n, "name"));
            }
            else
            {
                stillUnmatched.Add(o);
            }
        }

        // ---- classify the pairs ----
        foreach (var (o, n, by) in matched)
        {
            double moved = Moved(o.Values, n.Values);
            var changes = Changes(o.Values, n.Values);

            // Moved takes precedence: a pair that moved more than the tolerance is reported as
            // Moved even if its parameters also changed, and those changes are kept on the row.
            if (moved > MoveToleranceMm)
                items.Add(new DiffItem(DiffKind.Moved, n.Name, n.StockName, n.GlobalId ?? o.GlobalId,
                    o.Label, n.Label, moved, changes, by));
            else if (changes.Count > 0)
                items.Add(new DiffItem(DiffKind.Changed, n.Name, n.StockName, n.GlobalId ?? o.GlobalId,
                    o.Label, n.Label, 0, changes, by));
            else
                unchanged++;
        }

        // Whatever survived both passes is Removed, and every new element no pass took is Added,
        // so each element ends up in exactly one row or in the unchanged count.
        foreach (var o in stillUnmatched)
            items.Add(new DiffItem(DiffKind.Removed, o.Name, o.StockName, o.GlobalId, o.Label, 0, 0, Array.Empty<PropertyChange>(), ""));

        foreach (var n in current.Where(e => !newTaken.Contains(e)))
            items.Add(new DiffItem(DiffKind.Added, n.Name, n.StockName, n.GlobalId, 0, n.Label, 0, Array.Empty<PropertyChange>(), ""));

        // Rows are sorted by kind, then by name, then by GlobalId, all ordinal, so the same two
        // models always give the same report.
        return new ModelDiffResult(
            items.OrderBy(i => (int)i.Kind)
                 .ThenBy(i => i.Name, StringComparer.Ordinal)
                 .ThenBy(i => i.GlobalId, StringComparer.Ordinal)
                 .ToList(),
            old.Count, current.Count, unchanged);
    }

    /// <summary>
    /// Parameters whose value differs, added or removed between the two
    /// revisions, sorted by name so the report reads the same way every
    /// time. Position values are compared with <see cref="Moved"/>, not
    /// here; comparing a centre-line position as a string would report
    /// rounding noise as a revision.
    /// </summary>
    public static List<PropertyChange> Changes(
        IReadOnlyDictionary<string, string> old,
        IReadOnlyDictionary<string, string> current)
    {
        var list = new List<PropertyChange>();
        foreach (var k in old.Keys.Union(current.Keys)
                              .Where(k => !PositionKey.IsMatch(k))   // position data is `moved`
                              .OrderBy(k => k, StringComparer.Ordinal))
        {
            // Values are trimmed, and an empty or whitespace value counts as absent, so "" against
            // a missing key is not reported as a change.
            string? a = old.TryGetValue(k, out var oldValue) ? oldValue.Trim() : null;
            string? b = current.TryGetValue(k, out var newValue) ? newValue.Trim() : null;
            if (string.IsNullOrEmpty(a)) a = null;
            if (string.IsNullOrEmpty(b)) b = null;
            if (a != b)
                list.Add(new PropertyChange(k, a, b));
        }
        return list;
    }

    /// <summary>How far the pair travelled between the two revisions, in mm.</summary>
    public static double Moved(
        IReadOnlyDictionary<string, string> old,
        IReadOnlyDictionary<string, string> current)
    {
        double distance = 0;
        // The reported distance is the largest of the three point shifts. For example, a start
        // point that moved 3 mm and an end point that moved 5 mm give 5.
        var pairs = new[]
        {
            (Point(old), Point(current)),
            (Named(old, "Start Point"), Named(current, "Start Point")),
            (Named(old, "End Point"), Named(current, "End Point")),
        };
        foreach (var (a, b) in pairs)
        {
            // A point that is missing or unparsable on either side is skipped, so a pair with no
            // readable position reports 0 and is never Moved.
            if (a is null || b is null) continue;
            distance = Math.Max(distance,
                Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2) + Math.Pow(a[2] - b[2], 2)));
        }
        return distance;
    }

    /// <summary>
    /// "CG Point" holds one string in the form "x=1, y=2, z=3". When the text does not match, the
    /// result is null rather than an error.
    /// </summary>
    static double[]? Point(IReadOnlyDictionary<string, string> v)
    {
        if (!v.TryGetValue("CG Point", out var s)) return null;
        var m = Coordinates.Match(s);
        // The regex accepts any run of digits, signs, dots and e, so a text such as "1.2.3"
        // matches; a coordinate that then does not parse makes the point absent.
        return m.Success && ParseNumber(m.Groups["x"].Value) is { } x && ParseNumber(m.Groups["y"].Value) is { } y && ParseNumber(m.Groups["z"].Value) is { } z
            ? new[] { x, y, z } : null;
    }

    static double[]? Named(IReadOnlyDictionary<string, string> v, string name)
    {
        static double? Get(IReadOnlyDictionary<string, string> v, string key) =>
            v.TryGetValue(key, out var s) ? ParseNumber(s) : null;

        var x = Get(v, name + " X");
        var y = Get(v, name + " Y");
        var z = Get(v, name + " Z");
        // All three axes must parse, or the point is treated as absent.
        return x is null || y is null || z is null ? null : new[] { x.Value, y.Value, z.Value };
    }

    static double? ParseNumber(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}
