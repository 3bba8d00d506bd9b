using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Workbench.Drawing.Sheets;

public sealed record EndLabelItem(Pt At, IReadOnlyList<string> Lines,
    /// <summary>A stable caller handle, so a moved label can be found whatever its text
    /// is.</summary>
    string? Id = null)
{
    /// <summary>The identity a hand-set position is kept under: the caller's handle, or
    /// the lines and the point they label.</summary>
    public string Key => Id ?? string.Join("/", Lines) + "@" + At.X.ToString("0.#", CultureInfo.InvariantCulture)
        + "," + At.Y.ToString("0.#", CultureInfo.InvariantCulture);
}

public sealed record LabelPlacement(string Key, Pt Offset, Pt Centre, double Height);

/// <summary>Multi-line labels at points of the sketch, each placed outside the outline,
/// clear of the other labels, with a short leader back to its point.</summary>
public static class EndLabels
{
    public const string Layer = "ENDLABELS";
    public const double TextHeight = 2.3;
    private const double CharWidth = 0.6;
    private const double LineSpacing = 1.3;

    public static int Add(IsoSheet sheet, IReadOnlyList<EndLabelItem> items, double scale,
        Pt from, Pt to, Box area, string? layer = null) => Place(sheet, items, scale, from, to, area, layer).Count;

    /// <summary>Where the caller holds a label's position - <paramref name="offsets"/>,
    /// keyed by <see cref="EndLabelItem.Key"/> - that position is used instead; any other
    /// keeps its automatic search.</summary>
    public static List<LabelPlacement> Place(IsoSheet sheet, IReadOnlyList<EndLabelItem> items, double scale,
        Pt from, Pt to, Box area, string? layer = null, IReadOnlyDictionary<string, Pt>? offsets = null)
    {
        layer ??= Layer;
        var placed = new List<LabelPlacement>();
        // Labels without lines are dropped before anything is drawn.
        var all = items.Where(i => i.Lines.Count > 0).Select(i => (i, At: to + (i.At - from) * scale)).ToList();
        if (all.Count == 0) return placed;
        if (sheet.FindLayer(layer) is null) sheet.AddLayer(layer, AciColor.White, 0.18);

        var segs = Balloons.Obstacles(sheet);
        var chosen = new List<(Pt At, double R)>();
        int n = 0;
        foreach (var (item, at) in all)
        {
            // Width comes from the longest line, height from the line count times the spacing.
            double w = item.Lines.Max(l => l.Length) * CharWidth * TextHeight;
            double h = item.Lines.Count * TextHeight * LineSpacing;
            double r = Math.Sqrt(w * w + h * h) / 2 * 0.85 + 0.3;     // a little under half the text block's diagonal

            // The default centre sits straight below the point, used when no candidate scores
            // under MaxValue.
            var centre = at + new Pt(0, -r - 3);
            double best = double.MaxValue;
            bool caller = offsets != null && offsets.TryGetValue(item.Key, out var held)
                && held.DistanceTo(default) >= 0.5;
            if (caller) centre = at + offsets![item.Key];
            // Sixteen directions at 22.5 degrees, each at five distances beyond r, 80 candidates
            // in all.
            for (int k = 0; k < 16 && !caller; k++)
            {
                double a = k * Math.PI / 8;
                var d = new Pt(Math.Cos(a), -Math.Sin(a));
                foreach (double o in new[] { 2.5, 4, 6.5, 10, 15 })
                {
                    var c = at + d * (r + o);
                    double score = o;
                    if (c.X - w / 2 < area.X0 + 0.5 || c.X + w / 2 > area.X1 - 0.5
                        || c.Y - h / 2 < area.Y0 + 0.5 || c.Y + h / 2 > area.Y1 - 0.5)
                        score += 2000;
                    foreach (var g in segs)
                    {
                        if (Balloons.DistanceToSegment(c, g) < r) score += 100;
                        if (Balloons.Crosses(new Balloons.Seg(at, c), g)) score += 12;
                    }
                    foreach (var (cc, rr) in chosen)
                        if (c.DistanceTo(cc) < r + rr) score += 1000;
                    if (score < best) { best = score; centre = c; }
                }
            }

            double top = centre.Y - h / 2;
            for (int ln = 0; ln < item.Lines.Count; ln++)
                sheet.Add(new IsoText(layer, new Pt(centre.X, top + (ln + 1) * TextHeight * LineSpacing - 0.69),
                    item.Lines[ln], TextHeight, 0, 0, TextAnchor.Center)
                {
                    Group = "end:" + (n + 1),
                });
            // The short leader from the sketch to the text, kept clear of it.
            var dir = (centre - at).Normalized();
            // No leader is drawn when the text sits within r + 3 of its point.
            if (centre.DistanceTo(at) > r + 3)
                sheet.Add(new IsoLine(layer, at, centre - dir * Math.Min(r, centre.DistanceTo(at) - 0.5), LineStyle.Continuous) { Group = "end:" + (n + 1) });
            chosen.Add((centre, r));
            n++;
            // The offset returned is relative to the scaled point, the same form a caller hands
            // back in offsets.
            placed.Add(new LabelPlacement(item.Key, centre - at, centre, h));
        }
        return placed;
    }
}
