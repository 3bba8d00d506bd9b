/*
 * Places numbered balloons on a sheet. Add turns every sheet entity into straight segments with
 * Obstacles and picks a start point for each item with AnchorOf. It then either uses a supplied
 * offset or scores 80 candidate positions (16 directions times 5 lengths) with DistanceToSegment
 * and Crosses. For each balloon it draws a leader, a circle and a label on the balloon layer.
 * Circles and leaders placed earlier in the same call are kept in lists so that later balloons
 * avoid them, which makes the result depend on item order.
 */
namespace Workbench.Drawing.Sheets;

public static class Balloons
{
    /// <summary>
    /// A straight segment between two points, used both for flattened sheet geometry and for
    /// leaders.
    /// </summary>
    internal readonly record struct Seg(Pt A, Pt B);

    public const string Layer = "BALLOONS";
    public const double Radius = 2.15;
    /// <summary>
    /// The returned key is used to look up supplied offsets and is stored in each placement.
    /// </summary>
    public static string KeyOf(string item, string tag) => item + "|" + tag;

    /// <summary>
    /// Add a numbered circle for each balloon that has a feature on the sheet.  Leaders
    /// go straight out from the feature and the circles avoid the geometry, text,
    /// earlier circles and earlier leaders they would otherwise cover.
    /// A supplied offset is reused as it is; only balloons without one are placed
    /// automatically.
    /// </summary>
    public static List<BalloonPlacement> Add(
        IsoSheet sheet, IReadOnlyList<BalloonItem> items, Box area,
        IReadOnlyDictionary<string,Pt>? offsets = null)
    {
        List<BalloonPlacement> placements = new();
        double r = Radius;
        // With Radius 2.15 the label height is 2.0425, unless TextSize.MinEm is larger.
        double fh = Math.Max(r * 0.95, TextSize.MinEm);
        if (sheet.FindLayer(Layer) is null) sheet.AddLayer(Layer, AciColor.White, 0.25);
        // The obstacle set is taken once, before the loop, so balloons drawn in this call are
        // avoided only through the circles and leaders lists.
        List<Seg> obstacles = Obstacles(sheet);
        // Only tagged entities other than text can identify a feature.
        List<IsoEntity> drawn = sheet.Entities.Where(e => e is not IsoText && e.Tag is not null).ToList();
        // With no obstacles the centroid is the default point.
        Pt obstacleCentroid = Centroid(obstacles);
        List<Pt> circles = new();
        List<Seg> leaders = new();

        foreach (BalloonItem item in items)
        {
            // The first of the item's tags, in its own order, that matches a drawn entity wins;
            // items with no match are skipped and get no placement.
            string? tag = item.Tags.FirstOrDefault(t => drawn.Any(e => e.Tag == t));   // a face present on the sheet
            if (tag is null) continue;
            Pt? anchorMaybe = AnchorOf(drawn.Where(e => e.Tag == tag).ToList());
            if (anchorMaybe is not { } anchor) continue;
            Pt circle = anchor + new Pt(0, -r * 3);
            double best = double.MaxValue;
            // The direction points from the centre of the geometry towards the anchor; candidates
            // that follow it score lower, so balloons tend to sit outside the drawing.
            Pt direction = (anchor - obstacleCentroid).Normalized();
            string offsetKey = KeyOf(item.Item, tag);
            // An offset counts only if it is at least 1.05 r (about 2.26) long; shorter or zero
            // offsets fall back to automatic placement.
            bool manual = offsets is not null && offsets.TryGetValue(offsetKey, out Pt delta)
                          && delta.DistanceTo(default) >= r * 1.05;
            if (manual) circle = anchor + offsets![offsetKey];
            for (int a = 0; a < 16 && !manual; a++)
            {
                // The sine is negated, so a = 4 gives the unit (0, -1).
                double angle = a * Math.PI / 8;
                Pt unit = new(Math.Cos(angle), -Math.Sin(angle));
                foreach (double length in new[] { 2.4, 3.3, 4.4, 5.8, 7.6 })
                {
                    // Lengths are multiples of r; for example, 2.4 r puts the centre 5.16 from the
                    // anchor.
                    Pt candidate = anchor + unit * (length * r);
                    // The leader stops at the circle's edge, r short of the centre.
                    Seg leader = new(anchor, candidate - unit * r);
                    // The base score is twice the length minus 1.5 times the alignment with the
                    // outward direction. At length 2.4, a fully aligned candidate scores 3.3 and
                    // an opposite one 6.3, so penalties of 40 or more outweigh it.
                    double score = length * 2 - (direction.X * unit.X + direction.Y * unit.Y) * 1.5;
                    // A balloon overhanging the edge of the area is no good.
                    if (candidate.X - r < area.X0 + .5 || candidate.X + r > area.X1 - .5
                        || candidate.Y - r < area.Y0 + .5 || candidate.Y + r > area.Y1 - .5) score += 2000;
                    // Penalise crowding of the geometry, earlier circles and earlier leaders.
                    foreach (Seg obstacle in obstacles) {
                        // The penalties add up per segment, so a candidate near several chords of
                        // a curve is penalised several times.
                        if (DistanceToSegment(candidate, obstacle) < r * 1.2) score += 1000;
                        if (Crosses(leader, obstacle)) score += 40;
                    }
                    foreach (Pt existing in circles) {
                        // A centre closer than 2.7 r (5.805) leaves a gap of less than 0.7 r
                        // between the two circles.
                        if (candidate.DistanceTo(existing) < r * 2.7) score += 1000;
                        if (DistanceToSegment(existing, leader) < r * 1.2) score += 500;
                    }
                    foreach (Seg existingLeader in leaders) {
                        if (Crosses(leader, existingLeader)) score += 60;
                        if (DistanceToSegment(candidate, existingLeader) < r * 1.2) score += 500;
                    }
                    // Because the comparison is strict, ties keep the earliest candidate: the
                    // lowest angle, then the shortest length.
                    if (score < best) { best = score; circle = candidate; }
                }
            }
            Pt unitOut = (circle - anchor).Normalized();
            // The knuckle is where the leader meets the circle, on the side facing the anchor. It
            // is recomputed here because manual placements skip the search.
            Pt knuckle = circle - unitOut * r;
            // The line, circle and text share one group per item.
            string group = "balloon:" + item.Item;
            sheet.Add(new IsoLine(Layer, anchor, knuckle, LineStyle.Continuous) { Tag = tag, Group = group });
            sheet.Add(new IsoCircle(Layer, circle, r, false) { Tag = tag, Group = group });
            // The label is raised by 0.35 of its height, and labels longer than two characters are
            // drawn at 0.75 of the size.
            sheet.Add(new IsoText(Layer, new Pt(circle.X, circle.Y + fh * 0.35), item.Item,
                                  item.Item.Length > 2 ? fh * .75 : fh, 0, 0, TextAnchor.Center) { Tag = tag, Group = group });
            circles.Add(circle);
            leaders.Add(new Seg(anchor, knuckle));
            placements.Add(new BalloonPlacement(offsetKey, item.Item, circle, anchor, r));
        }
        return placements;
    }

    /// <summary>
    /// Approximates each entity as straight segments: one per polyline edge plus a closing edge for
    /// closed polylines with more than two points, 8 chords for a quadratic Bézier, 12 for an arc,
    /// 8 for a circle and an estimated rectangle for text. Other entity types are ignored.
    /// </summary>
    internal static List<Seg> Obstacles(IsoSheet sheet)
    {
        List<Seg> segments = new();
        foreach (IsoEntity entity in sheet.Entities)
        {
            switch (entity)
            {
                case IsoLine line: segments.Add(new Seg(line.A, line.B)); break;
                case IsoPolyline polyline:
                    for (int i = 0; i + 1 < polyline.Points.Count; i++)
                        segments.Add(new Seg(polyline.Points[i], polyline.Points[i + 1]));
                    if (polyline.Closed && polyline.Points.Count > 2)
                        segments.Add(new Seg(polyline.Points[^1], polyline.Points[0]));
                    break;
                case IsoBezier bezier:
                    Pt previous = bezier.A;
                    for (int i = 1; i <= 8; i++) {
                        double u = i / 8.0, nu = 1 - u;
                        // This evaluates the quadratic Bézier at parameter u from the two end
                        // points and the control point.
                        Pt current = new(nu * nu * bezier.A.X + 2 * nu * u * bezier.Control.X + u * u * bezier.B.X,
                                         nu * nu * bezier.A.Y + 2 * nu * u * bezier.Control.Y + u * u * bezier.B.Y);
                        segments.Add(new Seg(previous, current));
                        previous = current;
                    }
                    break;
                case IsoArc arc:
                    Pt a = arc.At(arc.StartAngle);
                    for (int i = 1; i <= 12; i++) {
                        // The step follows the sign of Sweep, so negative sweeps walk the arc
                        // backwards.
                        Pt b = arc.At(arc.StartAngle + arc.Sweep * i / 12.0);
                        segments.Add(new Seg(a, b));
                        a = b;
                    }
                    break;
                case IsoText text:
                    // The width is estimated at 0.6 of the height per character; for example, "12"
                    // at height 2 gives 2.4.
                    double width = text.Value.Length * .6 * text.Height;     // estimated width
                    double x0 = text.Anchor switch { TextAnchor.Center => text.At.X - width / 2, TextAnchor.Right => text.At.X - width, _ => text.At.X };
                    // The box runs from At.Y - Height up to At.Y, with its left edge set by the
                    // anchor.
                    Pt p0 = new(x0, text.At.Y - text.Height), p1 = new(x0 + width, text.At.Y - text.Height),
                       p2 = new(x0 + width, text.At.Y), p3 = new(x0, text.At.Y);
                    segments.Add(new Seg(p0, p1)); segments.Add(new Seg(p1, p2));
                    segments.Add(new Seg(p2, p3)); segments.Add(new Seg(p3, p0));
                    break;
                case IsoCircle circle:
                    for (int i = 0; i < 8; i++)
                    {
                        // Consecutive 45° steps give an inscribed octagon.
                        double a0 = i * Math.PI / 4, a1 = (i + 1) * Math.PI / 4;
                        segments.Add(new Seg(new Pt(circle.Center.X + circle.Radius * Math.Cos(a0),
                                                    circle.Center.Y + circle.Radius * Math.Sin(a0)),
                                             new Pt(circle.Center.X + circle.Radius * Math.Cos(a1),
                                                    circle.Center.Y + circle.Radius * Math.Sin(a1))));
                    }
                    break;
            }
        }
        return segments;
    }

    /// <summary>Mean of the segment mid-points — the centre the leaders radiate from.</summary>
    static Pt Centroid(List<Seg> segs) => segs.Count == 0 ? default
        : new(segs.Average(s => (s.A.X + s.B.X) / 2), segs.Average(s => (s.A.Y + s.B.Y) / 2));

    /// <summary>Where the feature's leader starts: the mid-point of its longest straight
    /// line, or else the centre of the bounding box of its entities.</summary>
    static Pt? AnchorOf(List<IsoEntity> entities)
    {
        // The longest straight line of the feature, if any.
        Seg? reference = null;
        // Because best starts at 0, a zero-length line never becomes the reference.
        double best = 0;
        // The bounds start inverted; if no point is taken, x0 stays greater than x1.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        void Take(Pt p) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
        foreach (IsoEntity e in entities)
        {
            switch (e)
            {
                case IsoLine l:
                    Take(l.A); Take(l.B);
                    if (l.A.DistanceTo(l.B) > best) { best = l.A.DistanceTo(l.B); reference = new Seg(l.A, l.B); }
                    break;
                case IsoPolyline pl: foreach (Pt p in pl.Points) Take(p); break;
                case IsoBezier bz: Take(bz.A); Take(bz.B); Take(bz.Control); break;
                // Only the arc's end points are taken, so its bulge is not in the box.
                case IsoArc arc: Take(arc.At(arc.StartAngle)); Take(arc.At(arc.EndAngle)); break;
                case IsoCircle ci: Take(new Pt(ci.Center.X - ci.Radius, ci.Center.Y - ci.Radius));
                                   Take(new Pt(ci.Center.X + ci.Radius, ci.Center.Y + ci.Radius)); break;
            }
        }
        // The mid-point of the longest IsoLine takes precedence over the bounding-box centre.
        if (reference is { } found) return Pt.Lerp(found.A, found.B, .5);
        // The result is null when none of the entities is a supported type.
        return x0 > x1 ? null : new Pt((x0 + x1) / 2, (y0 + y1) / 2);
    }

    internal static double DistanceToSegment(Pt p, Seg s)
    {
        Pt d = s.B - s.A;
        double len2 = d.X * d.X + d.Y * d.Y;
        // A segment of almost zero length is treated as the point A.
        if (len2 < 1e-12) return p.DistanceTo(s.A);
        // The projection parameter is clamped to [0, 1] so the nearest point stays on the segment;
        // a point beyond B gives u = 1.
        double u = Math.Clamp(((p.X - s.A.X) * d.X + (p.Y - s.A.Y) * d.Y) / len2, 0, 1);
        return p.DistanceTo(s.A + d * u);
    }

    internal static bool Crosses(Seg a, Seg b)
    {
        static double Cross(Pt o, Pt p, Pt q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        double d1 = Cross(b.A, b.B, a.A), d2 = Cross(b.A, b.B, a.B);
        double d3 = Cross(a.A, a.B, b.A), d4 = Cross(a.A, a.B, b.B);
        // Only proper crossings count: each segment's ends must lie strictly on opposite sides of
        // the other's line, within 1e-9. Touching, shared end points and collinear overlap return
        // false.
        return ((d1 > 1e-9 && d2 < -1e-9) || (d1 < -1e-9 && d2 > 1e-9)) &&
               ((d3 > 1e-9 && d4 < -1e-9) || (d3 < -1e-9 && d4 > 1e-9));
    }
}
