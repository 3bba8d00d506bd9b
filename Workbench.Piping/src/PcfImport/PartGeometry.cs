using Workbench.Piping.Model;

namespace Workbench.Piping.PcfImport;

/// <summary>
/// The drawn shape of a component read from a PCF, with the measurements the parts list quotes:
/// outside diameters, bend radius and angle, length and centre of gravity.
/// </summary>
public sealed record PartShape(
    IReadOnlyList<PipeMesh> Meshes,
    double OdMm,
    double? Od2Mm,
    double? RadiusMm,
    double? AngleDeg,
    double LengthMm,
    Vec3 Cg);

public static class PartGeometry
{
    private const int Segments = 24;   // The same sides the pipe itself is drawn with.
    private const double DefaultBoreMm = 50;

    public static PartShape Build(PcfPart p, out string? issue)
    {
        issue = null;
        // The first end's bore is used if it is positive. Otherwise the first positive bore of any
        // end is used, and failing that 50 mm.
        double bore1Mm = p.EndBores.Count > 0 && p.EndBores[0] is { } b && b > 0
            ? b
            : p.EndBores.FirstOrDefault(x => x > 0) ?? DefaultBoreMm;
        // A missing second bore repeats the first, so a reducer with one bore comes out as a plain
        // cylinder.
        double bore2Mm = p.EndBores.Count > 1 && p.EndBores[1] is { } b2 && b2 > 0 ? b2 : bore1Mm;
        // standard is used only by the coupling, sleeve and union widening below.
        double od = PipeSizes.OuterDiameterMm(bore1Mm, out bool standard);
        double od2 = PipeSizes.OuterDiameterMm(bore2Mm, out _);

        // A part with a single end gets a short second end above it, so it can still be drawn.
        var a1 = p.Ends[0];
        // A tee with one end gets the same point twice, which Tee reports as having no run. Any
        // other kind is lifted along Z by max(od/4, 10). For example, an od of 60.3 gives 15.075.
        var a2 = p.Ends.Count > 1 ? p.Ends[1]
               : p.Kind == PipeKind.Tee ? p.Ends[0]
               : a1 + new Vec3(0, 0, Math.Max(od * 0.25, 10));
        double length = a1.DistanceTo(a2);

        switch (p.Kind)
        {
            case PipeKind.Tee:
                return Tee(p, a1, a2, od, out issue);

            // The 0.5 mm threshold keeps Elbow from working with coincident ends.
            case PipeKind.Elbow when p.Centre is { } corner && a1.DistanceTo(a2) > 0.5:
                return Elbow(a1, a2, corner, od);

            // An elbow with no centre point is drawn as the straight pipe between its ends.
            case PipeKind.Elbow when length < 0.5:
                issue = $"{p.Name} has no length";
                // A null shape always comes with an issue text.
                return null;
            case PipeKind.Elbow:
                return Straight(a1, a2, od / 2, od);
        }

        if (p.Kind == PipeKind.Equipment && p.Keyword == "OLET")
        {
            // An olet is drawn from its tap on the pipe out to its branch end, a little wider than its own bore.
            if (p.Branch is not { } olet)
            {
                issue = $"{p.Name} has no branch point";
                return null;
            }
            // With no centre point, the tap falls back to the first end.
            var tap = p.Centre ?? a1;
            double tapOd = PipeSizes.OuterDiameterMm((p.BranchBore ?? bore1Mm), out _);
            if (tap.DistanceTo(olet) < 0.5)
            {
                issue = $"{p.Name} has no length";
                return null;
            }
            // The drawn radius is 10% over half the outside diameter, while the quoted OD stays at
            // tapOd.
            return Straight(tap, olet, tapOd / 2 * 1.1, tapOd);
        }
        // This length check must come before Normalized, which would otherwise divide by a
        // near-zero length.
        if (length < 0.5)
        {
            issue = $"{p.Name} has no length";
            return null;
        }
        var axis = (a2 - a1).Normalized();

        switch (p.Kind)
        {
            case PipeKind.Reducer:
                // Both ends keep their own section, so the part is a conical shell between two rings.
                var flare = PipeMesh.Sweep([a1, a2], [od / 2, od2 / 2], Segments, true, true);
                // OdMm is always the larger end and Od2Mm the smaller, whichever end is which. The
                // centre of gravity is the midpoint.
                return new([flare], Math.Max(od, od2), Math.Min(od, od2), null, null, length, Vec3.Lerp(a1, a2, 0.5));

            case PipeKind.Flange:
                // A flange is drawn as a disk wider than its pipe.
                double faceMm = Math.Max(od * 1.9, od + 40);
                return Straight(a1, a2, faceMm / 2, od);

            case PipeKind.Coupling or PipeKind.Sleeve or PipeKind.Union:
                // The 15% widening applies only to sizes PipeSizes knows as standard.
                return Straight(a1, a2, od / 2 * (standard ? 1.15 : 1), od);

            // The keyword guard applies to both kinds, so a Valve with any other keyword takes the
            // default straight shape.
            case PipeKind.Valve or PipeKind.Equipment when p.Keyword is "VALVE" or "VALVE-ANGLE" or "INSTRUMENT" or "FILTER" or "MISC-COMPONENT":
                // Good enough at this scale: a body the size of the pipe with an operator stem and a wheel above it.
                return Valve(a1, a2, axis, od);

            default:
                return Straight(a1, a2, od / 2, od);
        }
    }

    private static PartShape Straight(Vec3 a, Vec3 b, double radius, double od) => new(
        [PipeMesh.Cylinder(a, b, radius, Segments, true, true)],
        OdMm: od, Od2Mm: null, RadiusMm: null, AngleDeg: null, LengthMm: a.DistanceTo(b), Cg: Vec3.Lerp(a, b, 0.5));

    /// <summary>An arc of the run's own radius between its two ends, swept about the corner between them.</summary>
    private static PartShape Elbow(Vec3 a, Vec3 b, Vec3 corner, double od)
    {
        var u = (corner - a).Normalized();   // The two directions the run leaves the corner in.
        var v = (b - corner).Normalized();
        // The clamp keeps Acos defined when rounding pushes the dot product just past ±1.
        double turn = Math.Acos(Math.Clamp(u.Dot(v), -1, 1));
        double legMm = (a.DistanceTo(corner) + b.DistanceTo(corner)) / 2;   // The elbow stands for the corner between the two piping lines it joins.
        // Turns under 1 degree, or within 0.02 rad of a full reversal, give no usable tangent
        // radius.
        if (turn < Math.PI / 180 || legMm < 0.5 || turn > Math.PI - 0.02)
            return Straight(a, b, od / 2, od);   // A straight or reversing pair has no corner radius.

        // For example, a 90° turn with 100 mm legs gives 100 / tan 45° = 100 mm, and a quoted
        // length of 100·π/2 ≈ 157.1 mm.
        double radiusMm = legMm / Math.Tan(turn / 2);   // The centre line's bend radius.
        // This is the part of v perpendicular to u, so it points from the first end toward the arc
        // centre.
        var bisector = (v - u * Math.Cos(turn)).Normalized();
        var centre = a + bisector * radiusMm;
        var startAxis = (a - centre).Normalized();

        // Each step covers at most 15° and there are at least 6 steps, so a 90° turn uses 6.
        int steps = Math.Max(6, (int)Math.Ceiling(turn / (15 * Math.PI / 180)));
        var points = new List<Vec3>();
        for (int i = 0; i <= steps; i++)
        {
            double angle = turn * i / steps;
            points.Add(centre + (startAxis * Math.Cos(angle) + u * Math.Sin(angle)) * radiusMm);
        }
        var meshes = new[] { PipeMesh.Sweep(points, [.. Enumerable.Repeat(od / 2, points.Count)], Segments, true, true) };
        // The quoted centre of gravity is the arc's midpoint on the centre line, not the centroid
        // of the arc.
        return new(meshes, OdMm: od, Od2Mm: null, RadiusMm: radiusMm, AngleDeg: turn * 180 / Math.PI,
            LengthMm: radiusMm * turn, Cg: centre + (startAxis * Math.Cos(turn / 2) + u * Math.Sin(turn / 2)) * radiusMm);
    }

    /// <summary>A run with its branch: the run's own pipe, and a pipe out from the run's centre to the branch end the PCF names.</summary>
    private static PartShape? Tee(PcfPart p, Vec3 a, Vec3 b, double runOd, out string? issue)
    {
        issue = null;
        if (a.DistanceTo(b) < 0.5) { issue = $"{p.Name} has no run"; return null; }
        var centre = p.Centre ?? Vec3.Lerp(a, b, 0.5);

        var meshes = new List<PipeMesh> { PipeMesh.Cylinder(a, b, runOd / 2, Segments, true, true) };
        // The branch bore falls back to the first positive end bore, then to 50 mm.
        double branchOd = PipeSizes.OuterDiameterMm(p.BranchBore ?? p.EndBores.FirstOrDefault(x => x > 0) ?? DefaultBoreMm, out _);
        if (p.Branch is { } end && end.DistanceTo(centre) > 0.5)
            meshes.Add(PipeMesh.Cylinder(centre, end, branchOd / 2, Segments, false, true));
        else
        {
            // Without a usable branch end only the run is drawn.
            issue = $"{p.Name} has no branch point: only its run is drawn";
        }

        return new(meshes, OdMm: runOd, Od2Mm: branchOd, RadiusMm: null, AngleDeg: null, LengthMm: a.DistanceTo(b), Cg: centre);
    }

    /// <summary>A valve: its body across the run, an operator stem off it with the handwheel at its head.</summary>
    private static PartShape Valve(Vec3 a, Vec3 b, Vec3 axis, double od)
    {
        // This removes the axis component from world Z, leaving the direction perpendicular to the
        // run.
        var side = new Vec3(0, 0, 1) - axis * axis.Z;
        if (side.Length < 0.3) side = new Vec3(1, 0, 0) - axis * axis.X;   // An axis the world Z runs along: another side names the stem.
        side = side.Normalized();
        var stemBase = Vec3.Lerp(a, b, 0.5);

        double bodyLen = a.DistanceTo(b);
        // The body radius is 60% of the OD, with a floor of 8 mm so small bores stay visible.
        double bodyR = Math.Max(od * 0.6, 8);
        var meshes = new List<PipeMesh> { PipeMesh.Cylinder(a, b, bodyR, Segments, true, true) };

        // The stem stands off the body in proportion to the pipe and the body's length.
        double stemH = Math.Max(od * 0.9, bodyLen * 0.5);
        var top = stemBase + side * (bodyR + stemH);
        meshes.Add(PipeMesh.Cylinder(stemBase, top, Math.Max(od * 0.12, 3), 12, false, true));
        var hubEnd = top + side * Math.Max(od * 0.08, 3);
        meshes.Add(PipeMesh.Cylinder(top, hubEnd, Math.Max(od * 0.6, 10), Segments, true, true));

        // The centre of gravity is the middle of the body, and the stem and wheel are left out of
        // it.
        return new(meshes, OdMm: od, Od2Mm: null, RadiusMm: null, AngleDeg: null, LengthMm: bodyLen, Cg: stemBase);
    }
}
