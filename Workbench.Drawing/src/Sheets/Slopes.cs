using System;
using System.Collections.Generic;
using Workbench.Drawing;

namespace Workbench.Drawing.Sheets;

/// <summary>
/// A slope mark: two lines from its ends to a corner, a small square in that corner, and hatching
/// between the slopes. The plan and the elevation corner are each drawn when given.
/// Marks too small to read at the sheet scale are skipped.
/// </summary>
public sealed record SlopeTriangle(Pt A, Pt B, Pt? PlanCorner, Pt? ElevCorner);

public static class Slopes
{
    public const string Layer = "SLOPE";
    /// <summary>The square drawn at each slope corner.</summary>
    public const double SquareSide = 2;
    /// <summary>Hatch lines between the two slopes.</summary>
    public const int Hatches = 7;
    /// <summary>Smaller triangles (mm at sheet scale) are not drawn.</summary>
    public const double MinSize = 6;

    /// <summary>Draws each slope (given in drawing coordinates), skipping any too small to read.</summary>
    public static int Add(IsoSheet sheet, IReadOnlyList<SlopeTriangle> items, double scale, Pt from, Pt to)
    {
        Pt P(Pt q) => to + (q - from) * scale;
        int count = 0;
        foreach (var (A, B, planCorner, elevCorner) in items)
        {
            var a = P(A);
            var b = P(B);
            foreach (var c in new[] { planCorner, elevCorner })
            {
                if (c is not { } corner)
                {
                    continue;
                }
                var o = P(corner);
                // A mark is skipped when both slopes are shorter than MinSize on the sheet; one
                // long slope is enough to draw it.
                if (Math.Max(a.DistanceTo(o), o.DistanceTo(b)) < MinSize)
                {
                    continue;
                }
                // The layer is only created once a mark is going to be drawn, so a sheet with no
                // readable slopes gets no empty SLOPE layer.
                if (sheet.FindLayer(Layer) is null)
                {
                    sheet.AddLayer(Layer, 8, 0.18);
                }
                // Each corner drawn gets its own group and its own count, so a triangle with both
                // corners counts twice.
                string group = $"slope:{++count}";
                sheet.Add(new IsoLine(Layer, a, o) { Group = group });
                sheet.Add(new IsoLine(Layer, o, b) { Group = group });
                Square(sheet, o, a, b, group);
                Hatch(sheet, a, o, b, group);
            }
        }
        return count;
    }

    /// <summary>A square from the corner along each slope, closed at the end.</summary>
    static void Square(IsoSheet sheet, Pt corner, Pt a, Pt b, string group)
    {
        // A slope shorter than 0.5 gets no square, since normalising an almost zero vector would
        // not give a usable direction.
        if ((a - corner).Length < 0.5 || (b - corner).Length < 0.5)
        {
            return;
        }
        Pt u = (a - corner).Normalized() * SquareSide;
        Pt v = (b - corner).Normalized() * SquareSide;
        sheet.Add(new IsoLine(Layer, corner + u, corner + u + v) { Group = group });
        sheet.Add(new IsoLine(Layer, corner + v, corner + u + v) { Group = group });
    }

    /// <summary>
    /// Lines between the two slopes, from points along the longer one, parallel to the other.
    /// </summary>
    static void Hatch(IsoSheet sheet, Pt A, Pt corner, Pt B, string group)
    {
        // Hatch points go along the longer slope, and each line is drawn parallel to the shorter
        // one until it meets the segment A to B.
        bool side = A.DistanceTo(corner) >= corner.DistanceTo(B);
        Pt origin = side ? A : corner;
        Pt along = side ? corner - A : B - corner;
        Pt hatchDir = side ? B - corner : corner - A;
        if (along.Length < 2)
        {
            return;
        }
        for (int i = 1; i <= Hatches; i++)
        {
            Pt p = origin + along * ((double)i / (Hatches + 1));
            // If the forward direction misses A to B, the reverse is tried; the first hit is used.
            foreach (double sign in new[] { 1.0, -1.0 })
            {
                if (Ray(p, hatchDir * sign, A, B) is { } h)
                {
                    sheet.Add(new IsoLine(Layer, p, h) { Group = group });
                    break;
                }
            }
        }
    }

    /// <summary>Where the ray from p hits the segment (h1, h2), within it and ahead of the ray.</summary>
    static Pt? Ray(Pt p, Pt d, Pt h1, Pt h2)
    {
        Pt e = h2 - h1;
        // This is the 2D cross product of the two directions; near zero the ray runs parallel to
        // the segment and there is no single hit.
        double den = -d.X * e.Y + e.X * d.Y;
        if (Math.Abs(den) < 1e-9)
        {
            return null;
        }
        Pt q = h1 - p;
        double t = (-q.X * e.Y + e.X * q.Y) / den;
        double s = (d.X * q.Y - d.Y * q.X) / den;
        // The 1e-3 tolerance keeps hits that land right on an end of the segment or on the ray's
        // start.
        return t < -1e-3 || s < -1e-3 || s > 1 + 1e-3 ? null : p + d * t;
    }
}
