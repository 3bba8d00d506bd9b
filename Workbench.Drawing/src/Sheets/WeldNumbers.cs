/*
 * Numbers the weld circles on a sheet and places each number in free space beside its circle.
 * Filled circles on the given layer are welds, and those whose centre lies on a line of that layer
 * are field welds. Welds matching the caller's points come first, and the rest follow sorted by X,
 * then Y. Each label position is scored against the area border, the obstacle segments from
 * Balloons and the labels already placed in this call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Workbench.Drawing;

namespace Workbench.Drawing.Sheets;

/// <summary>
/// W#/FW# on each weld circle, placed in empty space (Balloons' obstacle logic).
/// </summary>
public static class WeldNumbers
{
    public const string Layer = "WELDNUMBERS";
    public const double TextHeight = 2.3;
    const double CharWidth = 0.6;

    /// <summary>Number welds in sequence order (optional).</summary>
    public static int Add(IsoSheet sheet, string weldLayer, Box area, IReadOnlyList<Pt>? order = null)
    {
        // Only filled circles on weldLayer count; open circles on that layer are ignored.
        var circles = sheet.Entities.OfType<IsoCircle>()
            .Where(c => c.Layer == weldLayer && c.Filled).ToList();
        // Returning before the label layer is created leaves the sheet unchanged.
        if (circles.Count == 0)
            return 0;
        var crosses = sheet.Entities.OfType<IsoLine>().Where(l => l.Layer == weldLayer).ToList();

        // field welds are marked with a cross
        bool IsField(IsoCircle d) => crosses.Any(l =>
            Balloons.DistanceToSegment(d.Center, new Balloons.Seg(l.A, l.B)) < 1e-6);

        // number in order
        var sequence = new List<(IsoCircle d, bool field)>();
        // Rounding to 0.1 groups nearly equal X values, so 9.96 and 10.04 both become 10.0 and are
        // then ordered by Y.
        var remaining = circles.Select(d => (d, field: IsField(d)))
            .OrderBy(w => Math.Round(w.d.Center.X, 1))
            .ThenBy(w => Math.Round(w.d.Center.Y, 1))
            .ToList();
        foreach (var p in order ?? Array.Empty<Pt>())
        {
            int best = -1;
            // A point claims the closest remaining weld within 0.05; a claimed weld leaves the
            // list, so it cannot be numbered twice.
            double nearest = 0.05;
            for (int k = 0; k < remaining.Count; k++)
            {
                var dist = remaining[k].d.Center.DistanceTo(p);
                if (dist < nearest)
                {
                    nearest = dist;
                    best = k;
                }
            }
            if (best >= 0)
            {
                sequence.Add(remaining[best]);
                remaining.RemoveAt(best);
            }
        }
        sequence.AddRange(remaining);

        if (sheet.FindLayer(Layer) is null)
            sheet.AddLayer(Layer, AciColor.White, 0.25);
        var obst = Balloons.Obstacles(sheet);
        var placed = new List<(Pt centre, double radius)>();

        int nw = 0, nf = 0;
        foreach (var (d, field) in sequence)
        {
            // Shop and field welds count separately: shop, field, shop gives W1, FW1, W2.
            string label = field ? "FW" + ++nf : "W" + ++nw;
            // "W12" has an estimated width of 3 × 0.6 × 2.3 = 4.14.
            double th = TextHeight, tw = label.Length * CharWidth * th;
            // For "W12", this is max(2.07, 1.15) + 0.3 = 2.37.
            double radius = Math.Max(tw / 2, th / 2) + 0.3;
            var anchor = d.Center;
            var best = anchor + new Pt(0, -3); // start below the ball
            double bestCost = double.MaxValue;
            // try 16 directions at increasing distances: prefer closest
            for (int spoke = 0; spoke < 16; spoke++)
            {
                double a = spoke * Math.PI / 8;
                var dir = new Pt(Math.Cos(a), -Math.Sin(a));
                foreach (double rr in new[] { 2.6, 3.4, 4.4, 5.6 })
                {
                    // With rr = 2.6 and radius 2.37, the candidate lies 3.77 from the centre.
                    var c = anchor + dir * (rr + radius - 1.2);
                    // Penalties outweigh distance: leaving the area adds 2000, each overlapping
                    // label adds 1000, and each nearby obstacle segment adds 100.
                    double cost = rr;
                    // stay inside the area, avoid obstacles and labels already placed
                    if (c.X - tw / 2 < area.X0 + 0.5 || c.X + tw / 2 > area.X1 - 0.5
                        || c.Y - th < area.Y0 + 0.5 || c.Y + th * 0.5 > area.Y1 - 0.5)
                        cost += 2000;
                    foreach (var s in obst)
                        if (Balloons.DistanceToSegment(c, s) < radius) cost += 100;
                    foreach (var p in placed)
                        if (c.DistanceTo(p.centre) < radius + p.radius) cost += 1000;
                    if (cost < bestCost) { bestCost = cost; best = c; }
                }
            }
            sheet.Add(new IsoText(Layer, new Pt(best.X, best.Y + th * 0.35), label,
                th, 0, 0, TextAnchor.Center) { Tag = "weld:" + label });
            // Obstacles are collected once before this loop, so only this list keeps later labels
            // off earlier ones.
            placed.Add((best, radius));
        }
        return circles.Count;
    }
}
