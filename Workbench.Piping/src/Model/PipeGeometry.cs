using System;
using System.Linq;
using Workbench.Piping.Reading;

namespace Workbench.Piping.Model;

/// <summary>
/// Geometry helpers for elbows and tees.
/// </summary>
public static class PipeGeometry
{
    /// <summary>
    /// Net angle of the bend: the stated angle (90° if none) less the two end cutbacks.
    /// </summary>
    public static double NetAngleDeg(PipeComponent elbow)
    {
        double Cut(PipeComponent p, string name)
            => p.Properties.TryGetValue(name, out var v)
                ? ValueParser.Degrees(v) ?? 0
                : 0;
        // Precedence: the typed AngleDeg, then the "Angle" property if it parses, then 90.
        double angle = elbow.AngleDeg
            ?? (elbow.Properties.TryGetValue("Angle", out var a)
                    ? ValueParser.Degrees(a) : null)
            ?? 90;
        // A missing or unparsable cutback counts as 0, e.g. 90 with cutbacks 5 and 5 gives 80.
        return angle - Cut(elbow, "End 1 Cutback") - Cut(elbow, "End 2 Cutback");
    }

    /// <summary>
    /// The bend centre: the ends' midpoint moved towards the centre of gravity by the
    /// tangent distance for the net angle. Null without a centre of gravity.
    /// </summary>
    public static Vec3? ElbowCentre(Vec3 end1, Vec3 end2, Vec3? centreOfGravity, double netAngleDeg)
    {
        if (centreOfGravity is not Vec3 straightSide) return null;

        var footOfTangent = Vec3.Lerp(end1, end2, 0.5);
        // Direction only; the centre of gravity sets which side of the chord the centre lies, not
        // how far.
        var tangentIntersection = (straightSide - footOfTangent).Normalized();
        // Equals netAngle/2 in radians: for 90° it is 45°, so tan is 1 and the offset is half the
        // end-to-end distance.
        double tangentAngle = (90 - (180 - netAngleDeg) / 2) * Math.PI / 180;
        return footOfTangent + tangentIntersection * (Math.Tan(tangentAngle) * end1.DistanceTo(end2) / 2);
    }

    /// <summary>
    /// The two run ends of a tee and its branch port, from the stated angles or,
    /// failing those, from the port geometry. Null unless ports 1, 2 and 3 exist.
    /// </summary>
    public static (PipePort RunA, PipePort RunB, PipePort Branch)? TeeEnds(PipeComponent tee)
    {
        var p1 = tee.Ports.FirstOrDefault(x => x.Index == 1);
        var p2 = tee.Ports.FirstOrDefault(x => x.Index == 2);
        var p3 = tee.Ports.FirstOrDefault(x => x.Index == 3);
        if (p1 == null || p2 == null || p3 == null) return null;

        // Stated angles: the run's own pair reads 180.
        double headerAngle = tee.AngleADeg ?? 0, branchAngle = tee.AngleBDeg ?? 0;
        // A header angle of exactly 180 marks ports 1 and 2 as the run; an unset angle reads 0 and
        // falls through.
        if (headerAngle == 180) return (p1, p2, p3);
        if (branchAngle == 180) return (p1, p3, p2);

        // Geometry fallback: try each port as the branch, keep the split whose
        // branch is most nearly perpendicular to the run.
        var best = (RunA: p1, RunB: p2, Branch: p3);
        double bestScore = double.MaxValue;
        // Only three splits exist, one per choice of branch port; run order within a split does
        // not change the score.
        foreach (var c in new[] { (p1, p2, p3), (p1, p3, p2), (p2, p3, p1) })
        {
            var dir = (c.Item2.Point - c.Item1.Point).Normalized();
            var toBranch = (c.Item3.Point - Vec3.Lerp(c.Item1.Point, c.Item2.Point, 0.5)).Normalized();
            // 0 means the branch leaves the run midpoint at a right angle; ties keep the earlier
            // split.
            double score = Math.Abs(dir.Dot(toBranch));
            if (score < bestScore) { bestScore = score; best = c; }
        }
        return best;
    }

    public static Vec3 TeeCentre((PipePort RunA, PipePort RunB, PipePort Branch) ends)
    {
        var a = ends.RunA.Point;
        var axis = ends.RunB.Point - a;
        double lenSq = axis.Dot(axis);
        // The branch point projected onto the run axis; when both run ends coincide t is 0, giving
        // RunA's point.
        double t = lenSq < 1e-9 ? 0 : (ends.Branch.Point - a).Dot(axis) / lenSq;
        return a + axis * t;
    }
}
