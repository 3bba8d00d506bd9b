using System;
using System.Collections.Generic;
using System.Linq;

namespace Workbench.Drawing.Sheets;

/// <summary>
/// A free note on the sheet, dropped into the open space and leadered back to the sleeve it is about,
/// kept on its own layer so it moves and edits on its own.
/// </summary>
public static class SleeveNotes
{
    public const string Layer = "SLEEVE-NOTE";
    /// <summary>Text height of the note, in sheet millimetres.</summary>
    public const double TextHeight = 2.3;
    /// <summary>Characters per line before the note wraps.</summary>
    public const int LineLength = 30;
    /// <summary>
    /// At most this many of the nearest targets get a leader; the rest are still counted when
    /// placing the note.
    /// </summary>
    public const int MaxLeaders = 4;
    const double CharWidth = 0.6;
    const double LineSpacing = 1.3;

    public static bool Add(IsoSheet sheet, string text, IReadOnlyList<Pt> targets, double scale, Pt from, Pt to, Box area)
    {
        // Empty text or no targets draws nothing and returns false, so the caller can tell nothing
        // was added.
        if (string.IsNullOrWhiteSpace(text) || targets.Count == 0)
        {
            return false;
        }
        var lines = Wrap(text.Trim(), LineLength);
        // Width is estimated from the longest line: 30 characters at 0.6 x 2.3 gives 41.4 mm.
        double width = lines.Max(l => l.Length) * CharWidth * TextHeight;
        double height = lines.Count * TextHeight * LineSpacing;
        // Targets are in drawing coordinates; this maps them onto the sheet with the same
        // transform the drawing uses.
        var targetSheet = targets.Select(t => to + (t - from) * scale).ToList();
        var centroid = new Pt(targetSheet.Average(p => p.X), targetSheet.Average(p => p.Y));
        if (sheet.FindLayer(Layer) is null)
        {
            sheet.AddLayer(Layer, AciColor.White, 0.18);
        }
        var obstacles = Balloons.Obstacles(sheet);
        // The starting spot, 10 mm plus half the note height below the centroid, is only used if
        // no candidate costs less than double.MaxValue.
        var best = centroid + new Pt(0, -(10 + height / 2));
        double bestCost = double.MaxValue;
        // Sixteen directions times five distances give 80 candidate spots; the lowest cost wins,
        // and a tie keeps the earlier one.
        for (int spoke = 0; spoke < 16; spoke++)
        {
            double angle = spoke * Math.PI / 8; // sixteen directions round the targets
            var dir = new Pt(Math.Cos(angle), -Math.Sin(angle));
            foreach (double distance in new[] { 8, 12, 17, 23, 30 })
            {
                var centre = centroid + dir * distance;
                var left = new Pt(centre.X - width / 2, centre.Y - height / 2);
                var box = new Box(left.X, left.Y, left.X + width, left.Y + height);
                double cost = distance * 0.5;
                // Going outside the area costs far more than any overlap, so a spot outside is
                // chosen only when every spot is outside.
                if (box.X0 < area.X0 + 0.5 || box.X1 > area.X1 - 0.5 || box.Y0 < area.Y0 + 0.5 || box.Y1 > area.Y1 - 0.5)
                {
                    cost += 2000;
                }
                foreach (var wall in obstacles)
                {
                    if (Inside(box, wall.A) || Inside(box, wall.B)
                        || (Balloons.DistanceToSegment(centre, wall) < Math.Min(width, height) / 2 - 0.5
                            && Inside(box, Pt.Lerp(wall.A, wall.B, 0.5))))
                    {
                        cost += 200; // across the drawing, or resting on a wall
                    }
                    foreach (var t in targetSheet)
                    {
                        if (Balloons.Crosses(new Balloons.Seg(Nearest(box, t), t), wall))
                        {
                            cost += 8; // the leader crossing the drawing
                        }
                    }
                }
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = centre;
                }
            }
        }
        // The note box is rebuilt around the chosen centre so that the leaders start on its real
        // edges.
        double left0 = best.X - width / 2;
        double bottom = best.Y - height / 2;
        var note = new Box(left0, bottom, left0 + width, bottom + height);
        for (int i = 0; i < lines.Count; i++)
        {
            // each line's baseline sits just above the foot of its row
            sheet.Add(new IsoText(Layer, new Pt(left0, bottom + (i + 1) * TextHeight * LineSpacing - 0.69),
                lines[i], TextHeight, 0, 0, TextAnchor.Left) { Group = "sleeve-note" });
        }
        foreach (var t in targetSheet.OrderBy(p => p.DistanceTo(best)).Take(MaxLeaders))
        {
            var end = Nearest(note, t); // the leader leaves from the nearest side, not the middle of a long edge
            sheet.Add(new IsoLine(Layer, end, t) { Group = "sleeve-note" });
            sheet.Add(new IsoCircle(Layer, t, 0.5, true) { Group = "sleeve-note" });
        }
        return true;
    }

    /// <summary>Strictly inside the box: a point on the edge is not inside it.</summary>
    static bool Inside(Box b, Pt p) => p.X > b.X0 && p.X < b.X1 && p.Y > b.Y0 && p.Y < b.Y1;

    /// <summary>The spot on the box's edge (or in it) nearest the point: where the leader leaves from.</summary>
    static Pt Nearest(Box b, Pt p)
    {
        double x = Math.Clamp(p.X, b.X0, b.X1);
        double y = Math.Clamp(p.Y, b.Y0, b.Y1);
        return new Pt(x, y);
    }

    /// <summary>Words wrapped to lines of at most the given length, breaking long words.</summary>
    public static List<string> Wrap(string text, int length)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var w = word;
                // A word longer than the line is cut into pieces of exactly the line length, and
                // the rest carries on as a normal word.
                while (w.Length > length)
                {
                    if (line.Length > 0)
                    {
                        lines.Add(line);
                        line = "";
                    }
                    lines.Add(w[..length]);
                    w = w[length..];
                }
                if (line.Length == 0)
                {
                    line = w;
                }
                else if (line.Length + 1 + w.Length <= length)
                {
                    line += " " + w;
                }
                else
                {
                    lines.Add(line);
                    line = w;
                }
            }
            if (line.Length > 0)
            {
                lines.Add(line);
            }
        }
        // Text with no words still gives one empty line, so Max and the height sums in Add never
        // run on an empty list.
        return lines.Count == 0 ? new List<string> { "" } : lines;
    }
}
