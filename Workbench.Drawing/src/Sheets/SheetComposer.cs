using System.Globalization;

namespace Workbench.Drawing.Sheets;

/// <summary>The sheet's own numbers, for the record: the scale, the BOM rows shown and past the
/// band's capacity, the model point <see cref="DrawingFrom"/> mapped onto <see cref="DrawingTo"/>,
/// and where the side 3-D's frame landed (null when there is no 3-D).</summary>
public sealed record ComposedSheet(
    IsoSheet Sheet,
    double FittedScale,
    string ScaleText,
    int RenderedBomRows,
    int OverflowBomRows,
    Pt DrawingFrom,
    Pt DrawingTo,
    Box? PictureBox)
{
    public IReadOnlyList<BalloonPlacement> Balloons { get; init; } = [];
    public IReadOnlyList<DimensionPlacement> Dimensions { get; init; } = [];
    public IReadOnlyList<LabelPlacement> Labels { get; init; } = [];
    public Pt DrawingOffset { get; init; }
}

/// <summary>Composes template + content into an IsoSheet: layers the template furniture, scales the drawing into the drawing area, fits the value fields, and lays out the BOM.</summary>
public static class SheetComposer
{
    public const string LayerValues = "TITLEVALUES";
    public const string LayerPaper = "PAPER-LIMIT";
    public const string LayerPicture = "VIEW3D";
    private const double CharWidth = 0.6;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly double[] StandardScales = [1, 2, 5, 10, 20, 25, 50, 75, 100, 150, 200, 250, 500, 1000];

    public static ComposedSheet Compose(SheetTemplate template, SheetContent content)
    {
        var sheet = new IsoSheet
        {
            Title = content.Fields.TryGetValue("spool", out var s) ? s : template.Name,
        };

        // 1. Template furniture on its own layers, original DWG coordinates.
        foreach (var layer in template.Graphics.Layers)
            sheet.AddLayer(layer.Name, layer.Color, layer.Weight);
        sheet.AddLayer(LayerValues, AciColor.White, 0.25);
        foreach (var e in template.Graphics.Entities)
            sheet.Add(e);
        if (!HasPaperRectangle(template))
        {
            sheet.AddLayer(LayerPaper, 8, 0.09);
            sheet.Add(new IsoPolyline(LayerPaper, [new(0, 0), new(template.Width, 0), new(template.Width, template.Height), new(0, template.Height)], true));
        }
        Box? pictureBox = content.Picture is { } pic0 ? PictureBoxFor(template, pic0) : null;
        if (content.Picture is { } pic && pictureBox is { } pb)
        {
            sheet.AddLayer(LayerPicture, AciColor.White, 0.25);
            sheet.Add(new IsoImage(LayerPicture, new Pt(pb.X0, pb.Y0), new Pt(pb.X1, pb.Y1), pic.Data, pic.MediaType, pic.PixelWidth, pic.PixelHeight) { Tag = "view3d" });
            sheet.Add(new IsoPolyline(LayerPicture, [new Pt(pb.X0, pb.Y0), new Pt(pb.X1, pb.Y0), new Pt(pb.X1, pb.Y1), new Pt(pb.X0, pb.Y1)], true) { Tag = "view3d" });
        }

        // 2. Drawing: scaled about its bounds' midpoint into the drawing area.
        var scale = 1.0;
        var from = default(Pt);
        var to = default(Pt);
        IReadOnlyList<BalloonPlacement> placedBalloons = [];
        IReadOnlyList<DimensionPlacement> placedDimensions = [];
        IReadOnlyList<LabelPlacement> placedLabels = [];
        var scaleText = "NTS";
        var offset = default(Pt);
        if (content.Drawing is { } drawing && drawing.Bounds() is var (min, max))
        {
            foreach (var l in content.Drawing.Layers)
                if (sheet.FindLayer(l.Name) == null)
                    sheet.AddLayer(l.Name, l.Color, l.Weight);

            // Floored at 1e-6 so a drawing that is a point or a straight line does not divide by
            // zero in the fit.
            var w0 = Math.Max(max.X - min.X, 1e-6);
            var h0 = Math.Max(max.Y - min.Y, 1e-6);

            // Slope corners that show on paper widen the bounds before the fit.
            if (content.Slopes.Count > 0 && content.Lock is null)
            {
                // A first fit without the slopes gives a provisional scale. WithSlopes needs it to
                // decide which slope corners are long enough on paper to count.
                var bodyArea0 = FreeOfGizmo(template, w0, h0, 5);
                if (pictureBox is { } pbox) bodyArea0 = CarveOut(bodyArea0, pbox, w0, h0, 5);
                var scaleBefore = Math.Min((bodyArea0.Width - 10) / w0, (bodyArea0.Height - 10) / h0);
                (min, max) = WithSlopes(min, max, content.Slopes, scaleBefore);
                w0 = Math.Max(max.X - min.X, 1e-6);
                h0 = Math.Max(max.Y - min.Y, 1e-6);
            }

            // Fit into the drawing area clear of the gizmo and the picture, inside a margin.
            var bodyArea = FreeOfGizmo(template, w0, h0, 5);
            var body = bodyArea;
            if (pictureBox is { } taken) bodyArea = CarveOut(bodyArea, taken, w0, h0, 5);
            scale = Math.Min((bodyArea.Width - 10) / w0, (bodyArea.Height - 10) / h0);
            // A locked layout keeps its recorded scale, and below its recorded from and to, so the
            // drawing lands where it was placed before.
            if (content.Lock is { } lockFit) scale = lockFit.Scale;
            if (content.ToScale)
            {
                // Picks the smallest standard denominator at least as large as 1/scale, so the
                // drawing never comes out larger than the fitted size. A fitted scale of 1/37
                // gives 1:50.
                var ratio = 1 / scale;
                var denominator = StandardScales.FirstOrDefault(s => s >= ratio);
                // FirstOrDefault returns 0 when 1/scale exceeds 1000; the denominator is then
                // rounded up to the next hundred, so 1/1234 gives 1:1300.
                if (denominator == 0) denominator = Math.Ceiling(ratio / 100) * 100;
                scale = 1 / denominator;
                scaleText = "1:" + denominator.ToString("0", Inv);
            }

            // The bounds' center maps onto the area's center.
            from = new Pt((min.X + max.X) / 2, (min.Y + max.Y) / 2);
            to = bodyArea.Center;
            // With a lock, scaleText goes back to NTS, even when ToScale set a standard ratio
            // above.
            if (content.Lock is { } l0) { from = l0.From; to = l0.To; scaleText = "NTS"; }

            // The sheet positions of the drawing's min and max corners before any offset. They
            // give the range the user offset may move the drawing without leaving the body.
            var minAt = to + (min - from) * scale;
            var maxAt = to + (max - from) * scale;
            // The offset is measured against body, the area clear of the gizmo, not the one with
            // the picture carved out, so a nudge may move the drawing next to the picture. Where
            // the drawing is wider or taller than body, that axis gets no offset at all.
            offset = new Pt(Limit(content.DrawingOffset.X, body.X0 - minAt.X, body.X1 - maxAt.X), Limit(content.DrawingOffset.Y, body.Y0 - minAt.Y, body.Y1 - maxAt.Y));
            to += offset;

            foreach (var e in content.Drawing.Entities)
                sheet.Add(Transform(e, scale, from, to));
            if (content.Slopes.Count > 0)
                Slopes.Add(sheet, content.Slopes, scale, from, to);
            if (content.Balloons.Count > 0)
                placedBalloons = Balloons.Add(sheet, content.Balloons, bodyArea, content.BalloonOffsets);
            if (content.WeldLayer != null)
                WeldNumbers.Add(sheet, content.WeldLayer, bodyArea, [.. content.WeldOrder.Select(p => to + (p - from) * scale)]);
            if (content.Dimensions.Count > 0)
                placedDimensions = Dimensions.Place(sheet, content.Dimensions, scale, from, to, bodyArea, content.DimensionOffsets);
            if (content.SleeveTargets.Count > 0)
                SleeveNotes.Add(sheet, content.SleeveNote, content.SleeveTargets, scale, from, to, bodyArea);
            var labels = new List<LabelPlacement>();
            if (content.ReducerLabels.Count > 0)
                labels.AddRange(EndLabels.Place(sheet, content.ReducerLabels, scale, from, to, bodyArea, layer: "REDUCER-TEXT", content.LabelOffsets));
            if (content.EndLabels.Count > 0)
                labels.AddRange(EndLabels.Place(sheet, content.EndLabels, scale, from, to, bodyArea, offsets: content.LabelOffsets));
            placedLabels = labels;

            // Clamps wanted to the range low to high. When that range is empty, meaning the drawing
            // overflows on that axis, it returns 0.
            double Limit(double wanted, double low, double high) => low > high ? 0 : Math.Clamp(wanted, low, high);
        }

        // 3. Fields: defaults, then values. A field that has no value in content draws nothing.
        var values = new Dictionary<string, string>(content.Fields, StringComparer.OrdinalIgnoreCase);
        // Content fields override these defaults; the lookup ignores case, so "Scale" in content
        // also counts.
        if (!values.ContainsKey("scale")) values["scale"] = scaleText;
        if (!values.ContainsKey("sheet")) values["sheet"] = "1/1";
        foreach (var f in template.Fields)
            if (values.TryGetValue(f.Name, out var v) && !string.IsNullOrWhiteSpace(v))
                DrawValue(sheet, f, v.Trim());

        // 4. BOM.
        int rendered = 0, overflow = 0;
        if (template.Bom is { } bom)
            (rendered, overflow) = DrawBom(sheet, bom, content.Bom);

        if (template.Gizmo is not null) DrawGizmo(sheet, template, content.Axes);

        return new ComposedSheet(sheet, scale, scaleText, rendered, overflow, from, to, pictureBox)
        { Balloons = placedBalloons, Dimensions = placedDimensions, Labels = placedLabels, DrawingOffset = offset };
    }

    // The drawing area minus the gizmo's corner: the part right of it or below it, whichever fits the drawing larger.
    private static Box FreeOfGizmo(SheetTemplate t, double w, double h, double margin)
    {
        double S(Box k) => Math.Min((k.Width - 2 * margin) / w, (k.Height - 2 * margin) / h);
        var b = t.DrawingArea;
        if (t.Gizmo is null) return b;
        // The gizmo's reach past the area's left and top edges, plus a gap of 6 and 8. Cutting
        // either strip clears its corner.
        var clipRight = t.Gizmo.Origin.X + t.Gizmo.Length + 6 - b.X0;
        var clipBelow = t.Gizmo.Origin.Y + 8 - b.Y0;
        var right = new Box(b.X0 + clipRight, b.Y0, b.X1, b.Y1);
        var below = new Box(b.X0, b.Y0 + clipBelow, b.X1, b.Y1);
        // S is the scale the drawing would get in a strip, inside the margin on each side. The
        // strip with the larger scale wins, and ties go to the right-hand strip.
        return S(right) >= S(below) ? right : below;
    }

    private static bool HasPaperRectangle(SheetTemplate t) =>
        SheetTemplateImporter.Rectangles(t.Graphics).Any(b => Math.Abs(b.X0) < 0.05 && Math.Abs(b.Y0) < 0.05 && Math.Abs(b.X1 - t.Width) < 0.05 && Math.Abs(b.Y1 - t.Height) < 0.05);

    // A slope's corner joins the bounds only when one of its sides is visibly long on paper at the given scale.
    private static (Pt min, Pt max) WithSlopes(Pt min, Pt max, IReadOnlyList<SlopeTriangle> slopes, double scale)
    {
        foreach (var s in slopes)
            foreach (var v in new[] { s.PlanCorner, s.ElevCorner }.OfType<Pt>())
                if (Math.Max(s.A.DistanceTo(v), v.DistanceTo(s.B)) * scale >= 6)
                {
                    min = new Pt(Math.Min(min.X, v.X), Math.Min(min.Y, v.Y));
                    max = new Pt(Math.Max(max.X, v.X), Math.Max(max.Y, v.Y));
                }
        return (min, max);
    }

    /// <summary>The 3D picture's frame in a corner of the drawing area: width from the picture's own setting or a share of the area, height from its pixel aspect ratio.</summary>
    public static Box PictureBoxFor(SheetTemplate t, View3D pic)
    {
        var a = t.DrawingArea;
        // Without pixel sizes, a 4:3 aspect ratio (0.75) is assumed.
        var ratio = pic.PixelWidth > 0 && pic.PixelHeight > 0 ? (double)pic.PixelHeight / pic.PixelWidth : 0.75;
        var width = pic.Width > 0 ? pic.Width : Math.Clamp(a.Width * 0.3, 40, 90);
        width = Math.Min(width, a.Width - 3);
        var height = width * ratio;
        // Tall pictures are capped at 45% of the area height, and the width is narrowed to keep
        // the pixel aspect ratio.
        if (height > a.Height * 0.45) { height = a.Height * 0.45; width = height / ratio; }

        var margin = 1.5;
        var left = a.X0 + margin;
        // In the top-left corner the picture moves right of the gizmo so the two do not overlap.
        if (pic.Corner == Corner.TopLeft && t.Gizmo is not null)
            left = Math.Max(left, t.Gizmo.Origin.X + t.Gizmo.Length + 8);
        return pic.Corner switch
        {
            Corner.TopLeft => new Box(left, a.Y0 + margin, left + width, a.Y0 + margin + height),
            Corner.TopRight => new Box(a.X1 - margin - width, a.Y0 + margin, a.X1 - margin, a.Y0 + margin + height),
            Corner.BottomLeft => new Box(a.X0 + margin, a.Y1 - margin - height, a.X0 + margin + width, a.Y1 - margin),
            _ => new Box(a.X1 - margin - width, a.Y1 - margin - height, a.X1 - margin, a.Y1 - margin),
        };
    }

    // What's left of the area beside or below a block in its corner, whichever fits the drawing larger.
    private static Box CarveOut(Box area, Box taken, double w, double h, double margin)
    {
        double S(Box f) => Math.Min((f.Width - 2 * margin) / w, (f.Height - 2 * margin) / h);
        // The strip beside the block lies on the side away from it, with a gap of 2. It is clamped
        // so its width never goes negative.
        var right = taken.Center.X < area.Center.X
            ? new Box(Math.Min(taken.X1 + 2, area.X1), area.Y0, area.X1, area.Y1)
            : new Box(area.X0, area.Y0, Math.Max(taken.X0 - 2, area.X0), area.Y1);
        var below = taken.Center.Y < area.Center.Y
            ? new Box(area.X0, Math.Min(taken.Y1 + 2, area.Y1), area.X1, area.Y1)
            : new Box(area.X0, area.Y0, area.X1, Math.Max(taken.Y0 - 2, area.Y0));
        return S(right) >= S(below) ? right : below;
    }

    /// <summary>Fit text into width <paramref name="width"/> without exceeding height <paramref name="height"/>, shrinking down to <paramref name="minHeight"/>; truncate with "." if even the minimum size doesn't fit.</summary>
    private static (string text, double height) Fit(string text, double width, double height, double minHeight = TextSize.MinEm)
    {
        var shrink = height;
        if (text.Length * CharWidth * shrink > width)
            shrink = Math.Max(width / (text.Length * CharWidth), minHeight);
        // Still too wide at minimum height → truncate with a dot.
        var fit = (int)(width / (CharWidth * shrink));
        if (text.Length > fit)
            text = fit > 1 ? text[..(fit - 1)] + "." : text[..Math.Max(fit, 0)];
        return (text, shrink);
    }

    // ---- Fields ---------------------------------------------------------------------------------

    private static void DrawValue(IsoSheet sheet, FieldDef f, string value)
    {
        // A measured value origin wins; otherwise the value sits left-aligned in the cell.
        var room = f.ValueAt is { } at ? Math.Max(f.Cell.X1 - at.X - 1.2, 4) : f.Cell.Width - 2.4;
        var (txt, h) = Fit(value, room, f.ValueHeight);
        var pos = f.ValueAt is { } o
            ? o
            : new Pt(f.Cell.X0 + 1.2, f.Cell.Y1 - 1.6 - (f.Label.Length == 0 ? (f.Cell.Height - h) / 2 - 0.4 : 0));
        sheet.Add(new IsoText(LayerValues, pos, txt, h) { Tag = "field:" + f.Name });
    }

    // ---- BOM (paging via flowing row layout) ----------------------------------------------------

    private static (int rendered, int overflow) DrawBom(IsoSheet sheet, BomTable table, IReadOnlyList<BomRow> rows)
    {
        // The 1e-6 keeps a table whose height is an exact multiple of the row height from losing
        // its last row to floating-point rounding.
        var bodyRows = (int)((table.Area.Height - table.HeaderHeight) / table.RowHeight + 1e-6);
        var h = Math.Min(2.8, table.RowHeight - 2.4);
        var descWidth = table.Columns.First(c => c.Key == "description").Width - 2;
        // A wrapped description spans as many rows as its lines need.
        var lines = rows.Select(r => DescriptionLines(r.Description, descWidth, h, table.RowHeight)).ToList();
        // A row spans one body row when its description has at most two lines; longer ones take
        // ceil((lines * lineHeight * 1.25 + 1.2) / rowHeight) rows. With rowHeight 7, lineHeight
        // is min(2.6, 6/2.3) = 2.6, so four lines need ceil(14.2 / 7) = 3 rows.
        var heights = lines.Select(l => l.Count <= 2 ? 1 : (int)Math.Ceiling((l.Count * MultiLineHeight(table.RowHeight) * 1.25 + 1.2) / table.RowHeight - 1e-9)).ToList();
        int shown;
        if (heights.Sum() <= bodyRows) shown = rows.Count;
        else
        {
            int reserve = 0, fitting = 0;
            while (fitting < rows.Count && reserve + heights[fitting] <= bodyRows - 1) reserve += heights[fitting++];
            // The overflow line takes the slot of row index "fitting", so that row is counted as
            // shown but not drawn; this is why the text below says overflow + 1 more.
            shown = fitting + 1; // last row shows "… and N more"
        }
        var overflow = rows.Count - shown;
        var y = table.Area.Y0 + table.HeaderHeight;
        var row = 0;
        for (int i = 0; i < shown; i++)
        {
            // The overflow line is always one row high, whatever span its row would have needed.
            var last = overflow > 0 && i == shown - 1;
            var span = last ? 1 : heights[i];
            var rowTop = y + row * table.RowHeight;
            var rowHeight = span * table.RowHeight;
            row += span;
            // Grid lines inside the row: separating the rows this one swallowed.
            for (int s = 1; s < span; s++)
            {
                var yLine = rowTop + s * table.RowHeight;
                // Removes the template's full-width horizontal grid lines inside a spanning row. A
                // line only matches when it is level at yLine and reaches both table edges, each
                // within 1e-6.
                sheet.RemoveAll(e => e is IsoLine ln && Math.Abs(ln.A.Y - yLine) < 1e-6 && Math.Abs(ln.B.Y - yLine) < 1e-6
                    && Math.Min(ln.A.X, ln.B.X) <= table.Area.X0 + 1e-6 && Math.Max(ln.A.X, ln.B.X) >= table.Area.X1 - 1e-6);
            }
            var textY = rowTop + rowHeight - (table.RowHeight - h) / 2 - 0.3;

            var x = table.Area.X0;
            foreach (var col in table.Columns)
            {
                var text = last ? (col.Key == "description" ? $"... and {overflow + 1} more" : "") : Cell(rows[i], col.Key);
                if (text.Length > 0 && col.Key == "description" && !last && span > 1)
                {
                    // Wrapped description: its lines vertically centered in its span.
                    var lineHeight = MultiLineHeight(table.RowHeight);
                    var step = lineHeight * 1.25;
                    var parts = lines[i];
                    var top = rowTop + (rowHeight - parts.Count * step) / 2 + lineHeight;
                    for (int l = 0; l < parts.Count; l++)
                        sheet.Add(new IsoText(LayerValues, new Pt(x + 1, top + l * step), parts[l], lineHeight) { Tag = "bom:" + i });
                }
                else if (text.Length > 0 && col.Key == "description" && !last && TwoLines(text, col.Width - 2, h, table.RowHeight) is var (a, b2, lineHeight))
                {
                    // Two-line description within a single row, with a gap so the lines don't touch.
                    var total = lineHeight * 2.3;
                    var top = rowTop + (table.RowHeight - total) / 2 + lineHeight;
                    sheet.Add(new IsoText(LayerValues, new Pt(x + 1, top), a, lineHeight) { Tag = "bom:" + i });
                    sheet.Add(new IsoText(LayerValues, new Pt(x + 1, top + lineHeight * 1.2), b2, lineHeight) { Tag = "bom:" + i });
                }
                else if (text.Length > 0)
                {
                    var (txt, hh) = Fit(text, col.Width - 2, h);
                    var px = col.Anchor switch { TextAnchor.Center => x + col.Width / 2, TextAnchor.Right => x + col.Width - 1, _ => x + 1 };
                    var py = span > 1 ? rowTop + (rowHeight + hh) / 2 - 0.3 : textY;
                    sheet.Add(new IsoText(LayerValues, new Pt(px, py), txt, hh, Anchor: col.Anchor) { Tag = "bom:" + i });
                }
                x += col.Width;
            }
        }
        return (shown, overflow);
    }

    /// <summary>Line height for a wrapping description, capped so two lines with their gap fit a row.</summary>
    private static double MultiLineHeight(double rowHeight) => Math.Min(2.6, (rowHeight - 1) / 2.3);

    /// <summary>The description broken at word boundaries into lines that fit the box; text that fits one unwrapped line stays whole.</summary>
    private static List<string> DescriptionLines(string text, double width, double height, double rowHeight)
    {
        text = (text ?? "").Trim();
        // Text that fits unwrapped at the plain row height stays one line, which gives a span of
        // 1.
        if (text.Length == 0 || text.Length * CharWidth * height <= width) return [text];
        var lineHeight = MultiLineHeight(rowHeight);
        // Fixed width in characters at the wrapping height, at least 4 so very narrow columns
        // still make progress.
        var capacity = Math.Max((int)(width / (CharWidth * lineHeight)), 4);
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var remaining = word;
            // Words longer than a whole line are hard-split into capacity-sized pieces.
            while (remaining.Length > capacity)
            {
                if (line.Length > 0) { lines.Add(line); line = ""; }
                lines.Add(remaining[..capacity]);
                remaining = remaining[capacity..];
            }
            if (line.Length == 0) line = remaining;
            else if (line.Length + 1 + remaining.Length <= capacity) line += " " + remaining;
            else { lines.Add(line); line = remaining; }
        }
        if (line.Length > 0) lines.Add(line);
        return lines;
    }

    /// <summary>Line height and content for the two-line description path, or null when the text fits one line or the box is too short for two legible ones.</summary>
    private static (string first, string second, double height)? TwoLines(string text, double width, double height, double rowHeight)
    {
        text = text.Trim();
        if (text.Length * CharWidth * height <= width) return null; // fits one line
        var h = Math.Min(2.6, (rowHeight - 1) / 2.3);
        // Returns null when two lines at this height would be smaller than the minimum text height
        // Fit allows, so the caller falls back to one shrunk line.
        if (h < TextSize.MinEm) return null;
        var capacity = Math.Max((int)(width / (CharWidth * h)), 4);
        if (text.Length <= capacity) return (text, "", h);
        // Break at the last space, or after a comma, that fits.
        var brk = -1;
        // Looks backwards, but not below half the capacity, so the first line is never very short.
        // A break after a comma goes just past it.
        for (int i = Math.Min(capacity, text.Length - 1); i > capacity / 2; i--)
            if (text[i] == ' ') { brk = i; break; }
            else if (text[i - 1] == ',') { brk = i; break; }
        if (brk < 0) brk = capacity;
        var first = text[..brk].TrimEnd();
        var second = text[brk..].TrimStart();
        // The second line is truncated with a dot, because this path has only two lines.
        if (second.Length > capacity) second = second[..(capacity - 1)] + ".";
        return (first, second, h);
    }

    private static string Cell(BomRow r, string key) => key switch
    {
        "item" => r.Item,
        "description" => r.Description,
        "qty" => r.Qty,
        "size" => r.Size,
        "length" => r.Length,
        "weight" => r.Weight,
        _ => ""
    };

    // ---- Orientation gizmo: three world axes as arrows + glyphs ---------------------------------

    private static void DrawGizmo(IsoSheet sheet, SheetTemplate t, IReadOnlyList<GizmoAxis> axes)
    {
        var g = t.Gizmo!;
        // The drawing's own axis directions when known; a default three-axis set otherwise.
        var dirs = axes.Count >= 3
            ? axes.Select(a => a.Direction).ToArray()
            : [new Pt(0.866, -0.5), new Pt(-0.866, -0.5), new Pt(0, -1)];
        for (int d = 0; d < 3; d++)
        {
            // A projected axis shorter than 0.1 points almost along the view and would draw as a
            // stub, so it is tested before it is made unit length.
            if (dirs[d].Length < 0.1) continue; // axis along the view direction: edge-on, nothing to draw
            var dir = dirs[d].Normalized();
            var tip = g.Origin + dir * g.Length;
            sheet.Add(new IsoLine(SheetTemplates.LayerOrient, g.Origin, tip));
            var perp = dir.Perpendicular();
            var head = 2.6;
            var w = 0.9;
            sheet.Add(new IsoPolyline(SheetTemplates.LayerOrient, [tip, tip - dir * head + perp * w, tip - dir * head - perp * w], true, true));
            var label = d < t.AxisLabels.Length ? t.AxisLabels[d] : "";
            var anchor = dir.X < -0.3 ? TextAnchor.Right : (dir.X > 0.3 ? TextAnchor.Left : TextAnchor.Center);
            // Labels sit past the tip, pushed sideways the way the arrow points. They drop 3.0
            // below the tip unless the arrow points up.
            var labelAt = tip + dir * 1.5 + new Pt(dir.X < -0.3 ? -0.8 : (dir.X > 0.3 ? 0.8 : 0), dir.Y < -0.3 ? -0.4 : 3.0);
            sheet.Add(new IsoText(SheetTemplates.LayerOrient, labelAt, label, 2.4, Anchor: anchor));
        }
    }

    private static IsoEntity Transform(IsoEntity e, double k, Pt from, Pt to)
    {
        Pt Map(Pt p) => to + (p - from) * k;
        return e switch
        {
            IsoLine l => l with { A = Map(l.A), B = Map(l.B) },
            IsoPolyline p => p with { Points = [.. p.Points.Select(Map)] },
            IsoBezier b => b with { A = Map(b.A), Control = Map(b.Control), B = Map(b.B) },
            IsoCircle c => c with { Center = Map(c.Center), Radius = c.Radius * k },
            IsoArc a => a with { Center = Map(a.Center), Radius = a.Radius * k },
            IsoImage i => i with { Min = Map(i.Min), Max = Map(i.Max) },
            IsoText t => t with { At = Map(t.At), Height = t.Height * k },
            _ => e
        };
    }
}
