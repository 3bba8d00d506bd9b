using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using CSMath;

namespace Workbench.Drawing.Sheets;

/// <summary>
/// Turns a title block drawn in CAD (a DXF) into a <see cref="SheetTemplate"/>. Lines, polylines,
/// arcs, circles and texts become the template's furniture on their own layers. A text that
/// names a field ("CLIENT", "Project No.", "REV"...) makes the cell round it that field's slot; a
/// text "{name}" marks where the value of field <c>name</c> goes and is not drawn. A row of
/// headers with DESCRIPTION among them (ITEM, QTY, SIZE, LENGTH, KG...) becomes the material
/// list, down to where its column lines end. The largest cell left over is the drawing area.
/// </summary>
public static class SheetTemplateImporter
{
    private sealed record Text(string Value, Pt At, double Height);

    private static readonly Dictionary<string, string> BomKeys = new()
    {
        ["ITEM"] = "item", ["ITEMNO"] = "item", ["POS"] = "item", ["DESCRIPTION"] = "description",
        ["QTY"] = "qty", ["QUANTITY"] = "qty", ["SIZE"] = "size", ["DN"] = "size", ["LENGTH"] = "length",
        ["KG"] = "weight", ["WEIGHT"] = "weight", ["WEIGHTKG"] = "weight",
    };

    /// <summary>The closed axis-aligned rectangles among the sheet's polylines.</summary>
    public static IEnumerable<Box> Rectangles(IsoSheet sheet)
    {
        foreach (var pl in sheet.Entities.OfType<IsoPolyline>())
        {
            var p = pl.Points;
            // A fifth point back on the first closes the outline as well as the Closed flag does.
            var shut = p.Count == 5 && p[4].DistanceTo(p[0]) < 1e-6;
            if (!(p.Count == 4 && pl.Closed || shut)) continue;
            if (!Enumerable.Range(0, 4).All(i => p[(i + 1) % 4] - p[i] is var d && (Math.Abs(d.X) < 1e-6 || Math.Abs(d.Y) < 1e-6))) continue;
            var box = new Box(p.Take(4).Min(q => q.X), p.Take(4).Min(q => q.Y), p.Take(4).Max(q => q.X), p.Take(4).Max(q => q.Y));
            if (box.Width > 1e-6 && box.Height > 1e-6) yield return box;
        }
    }

    /// <summary>Reads the DXF at <paramref name="path"/>; the notes tell what was mapped and what was not.</summary>
    public static ImportedTemplate Import(string path, string name)
    {
        CadDocument doc;
        using (var reader = CadReaderFactory.CreateReader(path)) doc = reader.Read();
        var notes = new List<string>();
        var paths = new List<(string Layer, List<XYZ> Points, bool Closed)>();
        var texts = new List<(string Layer, string Value, XYZ At, double Height)>();
        var skipped = new Dictionary<string, int>();
        void Walk(IEnumerable<Entity> entities, Func<XYZ, XYZ> map)
        {
            foreach (var e in entities)
            {
                var layer = e.Layer?.Name ?? "0";
                switch (e)
                {
                    case Insert ins:
                        var t = ins.GetTransform();
                        Walk(ins.Block.Entities, p => map(t.ApplyTransform(p)));
                        break;
                    case Line l: paths.Add((layer, [map(l.StartPoint), map(l.EndPoint)], false)); break;
                    case LwPolyline lw: paths.Add((layer, [.. lw.Vertices.Select(v => map(new XYZ(v.Location.X, v.Location.Y, 0)))], lw.IsClosed)); break;
                    case Arc a: paths.Add((layer, [.. a.PolygonalVertexes(32).Select(map)], false)); break;
                    case Circle c: paths.Add((layer, [.. c.PolygonalVertexes(32).Select(map)], true)); break;
                    case TextEntity tx: texts.Add((layer, tx.Value, map(tx.InsertPoint), tx.Height)); break;
                    case MText mt:
                        foreach (var (line, i) in mt.PlainText.Split('\n').Select((s, i) => (s, i)))
                            texts.Add((layer, line, map(mt.InsertPoint) with { Y = map(mt.InsertPoint).Y - 2.5 * (1.3 * i + 1) }, 2.5));
                        break;
                    default: skipped[e.ObjectName] = skipped.GetValueOrDefault(e.ObjectName) + 1; break;
                }
            }
        }
        Walk(doc.ModelSpace.Entities, p => p);
        foreach (var (kind, n) in skipped) notes.Add($"{n} {kind} left out (not drawn on the sheet).");

        // The sheet runs from the drawing's lower left corner, y turned to point down. A DXF text
        // height is its cap height; the sheet's is the letter height.
        var all = paths.SelectMany(p => p.Points).Concat(texts.Select(t => t.At)).ToList();
        if (all.Count == 0) throw new InvalidDataException($"{Path.GetFileName(path)} draws nothing to make a sheet from.");
        double minX = all.Min(p => p.X), maxY = all.Max(p => p.Y);
        Pt P(XYZ p) => new(p.X - minX, maxY - p.Y);
        var graphics = new IsoSheet();
        foreach (var layer in paths.Select(p => p.Layer).Concat(texts.Select(t => t.Layer)).Distinct())
            graphics.AddLayer(layer, AciColor.White, 0.25);
        // The orientation mark the composer draws goes on the factory sheets' layer.
        graphics.AddLayer(SheetTemplates.LayerOrient, AciColor.White, 0.25);
        var segments = new List<(Pt A, Pt B)>();
        foreach (var (layer, points, closed) in paths)
        {
            var pts = points.Select(P).ToList();
            if (pts.Count == 2) graphics.Add(new IsoLine(layer, pts[0], pts[1]));
            else if (pts.Count > 2) graphics.Add(new IsoPolyline(layer, pts, closed));
            segments.AddRange(pts.Zip(pts.Skip(1), (a, b) => (a, b)));
            if (closed && pts.Count > 2) segments.Add((pts[^1], pts[0]));
        }
        var words = new List<Text>();
        var values = new Dictionary<string, Text>(StringComparer.OrdinalIgnoreCase);
        foreach (var (layer, value, at, cap) in texts)
        {
            var text = new Text(value.Trim(), P(at), cap / TextSize.CapRatio);
            if (text.Value.Length > 2 && text.Value[0] == '{' && text.Value[^1] == '}') values[text.Value[1..^1].Trim()] = text;
            else if (text.Value.Length > 0) { words.Add(text); graphics.Add(new IsoText(layer, text.At, text.Value, text.Height)); }
        }
        var width = all.Max(p => p.X) - minX;
        var height = maxY - all.Min(p => p.Y);
        notes.Add($"Sheet {width:0.#} x {height:0.#} from {paths.Count} lines and {texts.Count} texts; layers keep their names, drawn in colour 7.");

        // The cell round a point: the nearest level and plumb lines on each side of it.
        Box? CellAt(Pt p)
        {
            double x0 = double.MinValue, x1 = double.MaxValue, y0 = double.MinValue, y1 = double.MaxValue;
            foreach (var (a, b) in segments)
            {
                if (Math.Abs(a.X - b.X) < 1e-6 && Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y))
                { if (a.X < p.X) x0 = Math.Max(x0, a.X); else x1 = Math.Min(x1, a.X); }
                else if (Math.Abs(a.Y - b.Y) < 1e-6 && Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X))
                { if (a.Y < p.Y) y0 = Math.Max(y0, a.Y); else y1 = Math.Min(y1, a.Y); }
            }
            return x0 > double.MinValue && x1 < double.MaxValue && y0 > double.MinValue && y1 < double.MaxValue ? new Box(x0, y0, x1, y1) : null;
        }
        // Just inside the text, clear of the baseline it may sit on.
        Box? CellOf(Text t) => CellAt(t.At + new Pt(0.3, -0.3));
        static string Key(string s) => new(s.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

        // Material list: the header row that holds DESCRIPTION.
        BomTable? bom = null;
        var used = new HashSet<Text>();
        if (words.FirstOrDefault(w => Key(w.Value) == "DESCRIPTION" && CellOf(w) is not null) is { } desc && CellOf(desc) is { } row)
        {
            var heads = words.Select(w => (w, Cell: CellOf(w)))
                .Where(h => h.Cell is { } c && BomKeys.ContainsKey(Key(h.w.Value)) && Math.Abs(c.Y0 - row.Y0) < 0.5 && Math.Abs(c.Y1 - row.Y1) < 0.5)
                .GroupBy(h => h.Cell!.Value.X0).Select(g => g.First()).OrderBy(h => h.Cell!.Value.X0).ToList();
            var columns = heads.Select(h => new BomColumn(h.w.Value, h.Cell!.Value.Width, BomKeys[Key(h.w.Value)],
                BomKeys[Key(h.w.Value)] switch { "item" or "qty" => TextAnchor.Center, "length" or "weight" => TextAnchor.Right, _ => TextAnchor.Left })).ToList();
            used.UnionWith(heads.Select(h => h.w));
            double x0 = heads[0].Cell!.Value.X0, x1 = heads[^1].Cell!.Value.X1;
            // The table runs down as far as its column lines do.
            var bottom = row.Y1;
            for (var grown = true; grown;)
            {
                grown = false;
                foreach (var (a, b) in segments)
                    if (Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.X - row.X1) < 0.5 && Math.Min(a.Y, b.Y) <= bottom + 0.5 && Math.Max(a.Y, b.Y) > bottom + 1e-6)
                    { bottom = Math.Max(a.Y, b.Y); grown = true; }
            }
            if (bottom - row.Y1 < 1) bottom = row.Y1 + 10 * 7;
            var rowLine = segments.Where(s => Math.Abs(s.A.Y - s.B.Y) < 1e-6 && s.A.Y > row.Y1 + 1 && s.A.Y < bottom - 1e-6
                && Math.Min(s.A.X, s.B.X) <= x0 + 0.5 && Math.Max(s.A.X, s.B.X) >= x1 - 0.5).Select(s => s.A.Y).DefaultIfEmpty(row.Y1 + 7).Min();
            bom = new BomTable(new Box(x0, row.Y0, x1, bottom), columns, row.Height, rowLine - row.Y1);
            notes.Add($"Material list {x0:0.#},{row.Y0:0.#} to {x1:0.#},{bottom:0.#}, rows {rowLine - row.Y1:0.#} high: " + string.Join(", ", columns.Select(c => $"{c.Header} → {c.Key}")) + ".");
        }
        else notes.Add("No header row with DESCRIPTION: the sheet has no material list.");

        // Fields: placeholders first, then the labels that name a field of the factory sheets.
        var names = SheetTemplates.All.SelectMany(t => t.Fields).Where(f => f.Label.Length > 0)
            .SelectMany(f => new[] { (Key(f.Label), f.Name), (Key(f.Name), f.Name) })
            .GroupBy(p => p.Item1).ToDictionary(g => g.Key, g => g.First().Name);
        var fields = new List<FieldDef>();
        foreach (var (field, v) in values)
        {
            if (CellOf(v) is not { } cell) { notes.Add($"{{{field}}} lies in no cell: left out."); continue; }
            var label = words.FirstOrDefault(w => !used.Contains(w) && CellOf(w) == cell);
            if (label is not null) used.Add(label);
            fields.Add(new FieldDef(field, label?.Value ?? "", cell, v.Height, v.At));
            notes.Add($"Field {field} at {{{field}}}" + (label is null ? "." : $", labelled {label.Value}."));
        }
        foreach (var w in words.Where(w => !used.Contains(w)))
        {
            // A label names a field only where its cell has room below it for a value as high.
            if (!names.TryGetValue(Key(w.Value), out var field) || fields.Any(f => f.Name == field) || CellOf(w) is not { } cell
                || cell.Y1 - w.At.Y < w.Height) continue;
            fields.Add(new FieldDef(field, w.Value, cell, Math.Min(3.2, Math.Max(cell.Height * 0.4, TextSize.MinEm))));
            used.Add(w);
            notes.Add($"Field {field} from label {w.Value}.");
        }
        if (fields.Count == 0) notes.Add("No field labels or {name} placeholders found: the title block takes no values.");

        // Drawing area: the largest cell that holds no field and is not the material list.
        Box? area = null;
        for (var i = 1; i < 24; i++)
            for (var j = 1; j < 16; j++)
                if (CellAt(new Pt(width * i / 24, height * j / 16)) is { } c && c.Width * c.Height > (area is { } a ? a.Width * a.Height : 0)
                    && !fields.Any(f => f.Cell == c) && (bom is null || !(c.X0 <= bom.Area.Center.X && bom.Area.Center.X <= c.X1 && c.Y0 <= bom.Area.Center.Y && bom.Area.Center.Y <= c.Y1)))
                    area = c;
        var drawing = area is { } found ? new Box(found.X0 + 2, found.Y0 + 2, found.X1 - 2, found.Y1 - 2) : new Box(0, 0, width, height);
        notes.Add(area is null ? "No free cell for the drawing: it takes the whole sheet." : $"Drawing area {drawing.X0:0.#},{drawing.Y0:0.#} to {drawing.X1:0.#},{drawing.Y1:0.#}, the orientation mark in its top left corner.");

        var template = new SheetTemplate(name, "Imported from " + Path.GetFileName(path), width, height, graphics, drawing, fields, bom!,
            new GizmoSpot(new Pt(drawing.X0 + 22, drawing.Y0 + 28), 16), ["E", "N", "UP"]);
        return new ImportedTemplate(template, notes);
    }
}
