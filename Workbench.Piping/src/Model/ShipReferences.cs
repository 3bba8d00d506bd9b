using System.Globalization;

namespace Workbench.Piping.Model;

/// <summary>The nearest named reference to a point, with the signed offset (side) from it.</summary>
public sealed record NearestReference(string Name, double Distance, string Side);

/// <summary>
/// The vessel's structural reference library: the named frame / longitudinal / deck planes the
/// engineer imports from the structure drawing, the hull extent they bound, and named zones
/// (tank holds) — resolved, at authoring time, to the <i>nearest</i> reference and side. A zone,
/// when it contains the valve, outranks the plane nearest it.
/// </summary>
/// <remarks>
/// Plain CSV is the interchange because it is what an engineer already has to hand: contract
/// particulars list them, and a drawing's reference table can be pasted into one.
/// </remarks>
public sealed class ShipReferences
{
    public IReadOnlyList<ReferencePlane> Frames       { get; init; } = Array.Empty<ReferencePlane>();
    public IReadOnlyList<ReferencePlane> Longitudinals { get; init; } = Array.Empty<ReferencePlane>();
    public IReadOnlyList<ReferencePlane> Decks        { get; init; } = Array.Empty<ReferencePlane>();
    public IReadOnlyList<ReferenceZone> Zones        { get; init; } = Array.Empty<ReferenceZone>();

    public static ShipReferences Empty { get; } = new();

    public bool IsEmpty => Frames.Count == 0 && Longitudinals.Count == 0 && Decks.Count == 0 && Zones.Count == 0;

    /// <summary>Nearest frame plane (forward of a frame is <c>+</c>, standard naval convention).</summary>
    public NearestReference NearestFrame(Vec3 p) =>
        Nearest(ReferenceKind.Frame, p, Frames, p.X, "FR0", d => d >= 0 ? "+" : "-");

    /// <summary>Nearest longitudinal / bulkhead plane (the centreline <c>CL</c> is the origin).</summary>
    public NearestReference NearestLongitudinal(Vec3 p) =>
        Nearest(ReferenceKind.Longitudinal, p, Longitudinals, p.Y, "CL", d => d >= 0 ? "PS" : "SB");

    /// <summary>Nearest deck / flat (the baseline <c>BL</c> is the origin).</summary>
    public NearestReference NearestDeck(Vec3 p) =>
        Nearest(ReferenceKind.Deck, p, Decks, p.Z, "BL", d => d >= 0 ? "AB" : "BB");

    private NearestReference Nearest(ReferenceKind kind, Vec3 point, IReadOnlyList<ReferencePlane> planes,
        double along, string origin, Func<double, string> side)
    {
        NearestReference? best = null;

        // A zone that contains the valve outranks any plane: a valve in NO3 DBT PORT is in
        // NO3 DBT PORT, whatever plane it happens to sit near.
        foreach (var z in Zones.Where(z => z.Kind == kind && z.Contains(point)))
        {
            // Zones rank by distance from their Position along the axis, not by which bounds they
            // fill, so overlapping zones resolve to the one whose position is closest.
            double d = Math.Abs(along - z.Position);
            if (best is null || d < best.Distance) best = new NearestReference(z.Name, d, side(along - z.Position));
        }
        // Any containing zone ends the search here, so a zone of this kind beats even a plane that
        // lies closer.
        if (best is not null) return best;

        foreach (var plane in planes)
        {
            double d = Math.Abs(along - plane.Position);
            // Strict less-than keeps the first of two equally distant planes, which after
            // ParsePlanes sorting is the one with the lower position.
            if (best is null || d < best.Distance) best = new NearestReference(plane.Name, d, side(along - plane.Position));
        }
        // With no planes and no containing zone, the result is measured from the axis origin:
        // along = -3.5 on the frame axis gives "FR0", 3.5, "-".
        return best ?? new NearestReference(origin, Math.Abs(along), side(along));
    }

    // ----------------------------------------------------------------------
    // CSV interchange
    // ----------------------------------------------------------------------

    /// <summary>Parse <c>Name,Position</c> rows (1D planes). Header and blanks are skipped.</summary>
    public static IReadOnlyList<ReferencePlane> ParsePlanes(string csv)
    {
        var rows = new List<ReferencePlane>();
        // Removing the byte order mark and trimming each line lets files saved with BOMs or CRLF
        // endings parse, and a null input yields an empty list.
        foreach (var raw in (csv ?? "").Replace("\uFEFF", "").Split('\n'))
        {
            var line = raw.Trim();
            // Any line beginning with "Name" is taken as a header, so a plane whose name starts
            // with "Name" is dropped too.
            if (line.Length == 0 || line.StartsWith("Name", StringComparison.OrdinalIgnoreCase)) continue;
            // A line with a semicolon is split on semicolons, and its positions may then carry a
            // decimal comma, as regional spreadsheets write them; otherwise commas separate cells.
            var cells = line.Contains(';') ? line.Split(';') : line.Split(',');
            if (cells.Length < 2) continue;
            if (!double.TryParse(cells[1].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double pos)) continue;
            if (cells[0].Trim().Length == 0) continue;
            rows.Add(new ReferencePlane(cells[0].Trim(), pos));
        }
        // Planes come back sorted by position whatever the file order; duplicates stay in.
        return rows.OrderBy(p => p.Position).ToList();
    }

    /// <summary>
    /// Parse zones: <c>Type,Name</c> followed by five numbers, where <c>Type</c> is
    /// <c>FRAME</c>, <c>LONGITUDINAL</c> or <c>DECK</c> — the axis the zone bounds along.
    /// </summary>
    public static IReadOnlyList<ReferenceZone> ParseZones(string csv)
    {
        var rows = new List<ReferenceZone>();
        foreach (var raw in (csv ?? "").Replace("\uFEFF", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("Type", StringComparison.OrdinalIgnoreCase)) continue;
            // Zones split on comma only, unlike planes, so semicolon-separated zone files yield
            // one cell and every row is skipped.
            var cells = line.Split(',');
            // Cells beyond the seventh are ignored; rows with fewer are dropped silently.
            if (cells.Length < 7) continue;
            ReferenceKind? kind = cells[0].Trim().ToUpperInvariant() switch
            {
                "FRAME" => ReferenceKind.Frame,
                "LONGITUDINAL" => ReferenceKind.Longitudinal,
                "DECK" => ReferenceKind.Deck,
                _ => null,
            };
            if (kind is null) continue;
            var v = new double[5];
            bool ok = true;
            for (int i = 0; i < 5; i++)
                ok &= double.TryParse(cells[i + 2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
            if (!ok) continue;
            rows.Add(new ReferenceZone(kind.Value, cells[1].Trim(), v[0], v[1], v[2], v[3], v[4]));
        }
        return rows;
    }

    public static string PlanesToCsv(IEnumerable<ReferencePlane> planes)
    {
        // The header matches what ParsePlanes skips, so this output can be read back in.
        var b = new System.Text.StringBuilder("Name,Position\n");
        foreach (var p in planes) b.Append(p.Name).Append(',')
            .Append(p.Position.ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');
        return b.ToString();
    }

    public static ShipReferences FromCsv(string? frames, string? longitudinals, string? decks, string? zones) =>
        new()
        {
            Frames = ParsePlanes(frames ?? ""),
            Longitudinals = ParsePlanes(longitudinals ?? ""),
            Decks = ParsePlanes(decks ?? ""),
            Zones = ParseZones(zones ?? ""),
        };
}
