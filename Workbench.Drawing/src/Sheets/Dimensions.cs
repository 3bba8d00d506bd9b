/*
 * Draws linear dimensions onto an IsoSheet. Each item's two points are mapped into sheet space,
 * and the longest dimensions are placed first so they get the best spots. Every placement is a
 * dimension line, two extension lines, two arrows and a text, all sharing one "dim:n" group on the
 * DIMENSIONS layer. Candidate positions are scored against the sheet's existing obstacle segments
 * and against the lines and texts already placed in this call, so later items steer around earlier
 * ones. The returned placements record each chosen offset, so a caller can pass it back to keep
 * that position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Workbench.Drawing.Sheets;

public static class Dimensions
{
    public const string Layer = "DIMENSIONS";
    public const double TextHeight = 2.3;
    public const double MinLength = 5.0;

    /// <summary>
    /// Candidate distances from the measured edge, tried nearest first on each side; the score
    /// grows by o * CharWidth, so a nearer candidate wins unless penalties outweigh the difference.
    /// </summary>
    private static readonly double[] Offsets = { 5.0, 8.0, 11.0, 14.0, 18.0 };
    private const double CharWidth = 0.6, Gap = 1.0, Over = 1.6;
    private const double ArrowLength = 1.9, ArrowHalfWidth = 0.38;

    /// <summary>
    /// Returns how many items were drawn, that is, how many passed the length filter in Place.
    /// </summary>
    public static int Add(IsoSheet sheet, IReadOnlyList<DimensionItem> items, double scale,
        Pt from, Pt to, Box area) => Place(sheet, items, scale, from, to, area).Count;

    /// <summary>Each measured width sits on its own parallel line, just outside the
    /// outline, measured along the side so the figure reads against it. A width whose key
    /// has a hand-set offset in <paramref name="offsets"/> is drawn there as it is; every
    /// other is placed by an automatic search.</summary>
    public static List<DimensionPlacement> Place(IsoSheet sheet, IReadOnlyList<DimensionItem> items, double scale,
        Pt from, Pt to, Box area, IReadOnlyDictionary<string, Pt>? offsets = null)
    {
        var placed = new List<DimensionPlacement>();
        // Points are mapped by to + (p - from) * scale. An item shorter than MinLength survives
        // only when flagged Short and not degenerate. An Across vector near zero drops the item,
        // because it gives no side to offset toward.
        var measured = items
            .Select(i => (i, A: to + (i.A - from) * scale, B: to + (i.B - from) * scale))
            .Where(x => (x.A.DistanceTo(x.B) >= MinLength || (x.i.Short && x.A.DistanceTo(x.B) > 1e-3))
                && x.i.Across.Length > 0.1)
            .OrderByDescending(x => x.A.DistanceTo(x.B))
            .ToList();
        if (measured.Count == 0) return placed;
        // The layer is created only on first need, so a call with nothing to draw leaves the sheet
        // untouched.
        if (sheet.FindLayer(Layer) is null) sheet.AddLayer(Layer, 3, 0.18);

        var segs = Balloons.Obstacles(sheet);
        // With no obstacles the centre falls back to the origin, so the outward bias then measures
        // from (0,0).
        var centre = segs.Count == 0
            ? default
            : new Pt(segs.Average(s => (s.A.X + s.B.X) / 2), segs.Average(s => (s.A.Y + s.B.Y) / 2));

        var chosen = new List<Balloons.Seg>();
        var texts = new List<(Pt Centre, double Radius)>();
        int n = 0;
        foreach (var (item, a, b) in measured)
        {
            var u = (b - a).Normalized();
            var lead = item.Across.Normalized();
            // Rough text width: for "120" this gives 3 * 0.6 * 2.3 = 4.14, making clearance 2.47.
            double textW = item.Text.Length * CharWidth * TextHeight;
            double clearance = textW / 2 + 0.4;
            // Short: the dimension line runs on past both ends and the arrows point in from outside.
            double ext = item.Short && a.DistanceTo(b) < MinLength ? ArrowLength + 1.2 : 0;
            double deg = -Math.Atan2(u.Y, u.X) * 180 / Math.PI;
            // Folds the angle into (-90, 90] so the text never reads upside down; a line running
            // at 180° becomes 0°.
            if (deg > 90) deg -= 180; else if (deg <= -90) deg += 180;
            double rad = deg * Math.PI / 180;
            // After the fold, along equals u or -u, whichever reads forward; up is along turned a
            // quarter.
            var along = new Pt(Math.Cos(rad), -Math.Sin(rad));
            var up = new Pt(along.Y, -along.X);

            // The text sits above the middle of the line, or beyond its leading end when the line is extended.
            (Pt TextPos, Pt Reference) Along(Pt a2, Pt b2)
            {
                var mid = Pt.Lerp(a2, b2, 0.5);
                if (ext > 0)
                {
                    // The text goes past whichever end the reading direction points to, half a
                    // text width plus a margin beyond the extended line.
                    var c = (u.X * along.X + u.Y * along.Y >= 0 ? b2 + u * ext : a2 - u * ext) + along * (textW / 2 + 0.4);
                    return (c + up * 0.7, c + up * (0.7 + TextHeight / 2));
                }
                return (mid + up * 0.7, mid + up * (0.7 + TextHeight / 2));
            }

            double best = double.MaxValue;
            Pt pickTextPos = default, pickOffset = default;
            Pt referenceAt = default;
            var leads = new[] { lead };

            // A hand-set position is used as it is, whatever the rule prefers.
            if (offsets != null && offsets.TryGetValue(item.Key, out var custom) && custom.DistanceTo(default) >= 1)
            {
                var (tp, rf) = Along(a + custom, b + custom);
                (best, pickOffset, pickTextPos, referenceAt) = (0, custom, tp, rf);
                // Emptying leads skips the search loop, so the hand-set offset is drawn without
                // any scoring.
                leads = Array.Empty<Pt>();
            }

            // Ten candidates in all: both sides of the Across direction at each of the five
            // offsets.
            foreach (var dir in leads)
            foreach (double sign in new[] { 1.0, -1.0 })
            {
                Pt normal = dir * sign;
                foreach (double o in Offsets)
                {
                    Pt off = normal * o;
                    var a2 = a + off;
                    var b2 = b + off;
                    var mid = Pt.Lerp(a2, b2, 0.5);
                    var (textPos, reference) = Along(a2, b2);
                    var extB = new Balloons.Seg(a2 - u * ext, b2 + u * ext);
                    var wa = new Balloons.Seg(a + normal * Gap, a2 + normal * Over);
                    var wb = new Balloons.Seg(b + normal * Gap, b2 + normal * Over);
                    // Nearer is better, and so is the side facing away from the drawing's centre.
                    double s = o * CharWidth
                        - (normal.X * (a.X - centre.X) + normal.Y * (a.Y - centre.Y)) / Math.Max(area.Width, 1) * 2;

                    // The line ends and the text must stay on the sheet.
                    foreach (var point in new[] { a2, b2, reference })
                        if (point.X < area.X0 + 1 || point.X > area.X1 - 1 || point.Y < area.Y0 + 1 || point.Y > area.Y1 - 1)
                            s += 2000;
                    // Crossing or crowding the drawing's own lines counts against a placement.
                    foreach (var g in segs)
                    {
                        if (Balloons.Crosses(extB, g)) s += 30;
                        if (Balloons.Crosses(wa, g)) s += 30;
                        if (Balloons.Crosses(wb, g)) s += 30;
                        if (Balloons.DistanceToSegment(mid, g) < Gap - 0.1 || Balloons.DistanceToSegment(a2, g) < CharWidth || Balloons.DistanceToSegment(b2, g) < CharWidth) s += 40;
                        // The text's reference point must clear drawing lines by about half its
                        // own clearance; this costs more than a crossing.
                        if (Balloons.DistanceToSegment(reference, g) < clearance * 0.55 + 0.4) s += 80;
                    }
                    foreach (var c in chosen)
                    {
                        if (Balloons.Crosses(extB, c) || Balloons.Crosses(wa, c) || Balloons.Crosses(wb, c)) s += 60;
                        if (Balloons.DistanceToSegment(reference, c) < clearance * 0.55 + 0.4) s += 100;
                        if (Balloons.DistanceToSegment(mid, c) < 1.2) s += 60;
                    }
                    foreach (var (c, rad2) in texts)
                    {
                        // Overlapping an earlier text costs 1000, outweighed only by the 2000
                        // charged per point off the sheet.
                        if (reference.DistanceTo(c) < clearance + rad2) s += 1000;
                    }

                    // The strict comparison keeps the first of equal scores, so ties go to the
                    // +Across side and the nearer offset.
                    if (s >= best) continue;
                    best = s;
                    pickOffset = off;
                    pickTextPos = textPos;
                    referenceAt = reference;
                }
            }

            // Extension lines follow the chosen offset direction, which is either the Across
            // normal or the hand-set vector.
            var axis = pickOffset.Normalized();
            var pa = a + pickOffset;
            var pb = b + pickOffset;
            var group = "dim:" + (++n);
            void Seg(Pt x, Pt y) => sheet.Add(new IsoLine(Layer, x, y, LineStyle.Continuous) { Group = group });
            Seg(pa - u * ext, pb + u * ext);
            Seg(a + axis * Gap, pa + axis * Over);
            Seg(b + axis * Gap, pb + axis * Over);
            // An arrow's body extends from its tip along inward. Normally both bodies lie between
            // the ends; on extended lines they sit outside, pointing in.
            Arrow(sheet, pa, ext > 0 ? u * -1 : u, group);
            Arrow(sheet, pb, ext > 0 ? u : u * -1, group);
            sheet.Add(new IsoText(Layer, pickTextPos, item.Text, TextHeight, deg, 0, TextAnchor.Center) { Group = group });

            // Only the drawn segments and the text circle feed later scoring; the arrows are not
            // added.
            chosen.Add(new Balloons.Seg(pa - u * ext, pb + u * ext));
            chosen.Add(new Balloons.Seg(a + axis * Gap, pa + axis * Over));
            chosen.Add(new Balloons.Seg(b + axis * Gap, pb + axis * Over));
            texts.Add((referenceAt, clearance));
            // The reported ends include the extension, and the offset is the value to hand back to
            // keep this position.
            placed.Add(new DimensionPlacement(item.Key, pickOffset, referenceAt, pa - u * ext, pb + u * ext));
        }
        return placed;
    }

    private static void Arrow(IsoSheet sheet, Pt tip, Pt inward, string group)
    {
        // The triangle's base lies ArrowLength back from the tip and reaches ArrowHalfWidth to
        // each side.
        var s = inward.Perpendicular();
        var back = tip + inward * ArrowLength;
        sheet.Add(new IsoPolyline(Layer, new[] { tip, back + s * ArrowHalfWidth, back - s * ArrowHalfWidth }, true, true)
        {
            Group = group,
        });
    }
}
