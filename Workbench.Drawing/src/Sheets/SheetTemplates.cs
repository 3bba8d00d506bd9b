/*
 * Builds three fixed sheet templates, each made by one Builder. The Builder first creates all
 * layers on a new IsoSheet. Frame, Seg, Cell, Bom and Revisions calls then add vector lines and
 * text to that sheet and record named fill-in fields. Build wraps the sheet, fields, material
 * table, drawing area and axis gizmo into a 297 by 210 SheetTemplate. Cell, Bom and Revisions draw
 * their edges through Seg, which remembers every drawn segment so an edge shared by two
 * neighbouring cells is added once. The templates are built once when the class is first used and
 * held in All, which Find searches by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Workbench.Drawing.Sheets;

/// <summary>
/// Drawing sheets, each drawn as vectors underneath the drawing: border, title block, material list
/// and revision block, on their own layers. Self contained, written in the source and drawn at
/// 297 wide by 210 high, so there are no paper files outside the source to lose. Colours 1 to 5 are left to the drawing
/// itself; the sheet uses 7 and 8.
/// </summary>
public static class SheetTemplates
{
    /// <summary>
    /// Builder's constructor creates all six layers on every sheet before anything is drawn, so
    /// Seg, Text and Cell calls can name any of them without adding it first.
    /// </summary>
    public const string LayerFrame = "BORDER";
    public const string LayerBlock = "TITLEBLOCK";
    public const string LayerLabels = "TITLETEXT";
    public const string LayerBom = "BOM";
    public const string LayerBomText = "BOMTEXT";
    public const string LayerOrient = "ORIENTATION";

    /// <summary>
    /// Returns null when no template in All has the name; case is ignored, so "isogen" finds the
    /// Isogen template.
    /// </summary>
    public static SheetTemplate? Find(string name) =>
        All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The standard sheet: border, a wide title block along the bottom, material list up the right
    /// with a revision block beneath it. Labels sit on their own layer.
    /// </summary>
    public static SheetTemplate Standard()
    {
        var b = new Builder();
        b.Frame();
        // material list and revision block share the right
        b.Seg(LayerBlock, 226, 10, 226, 150); // down to the title block
        b.Seg(LayerBlock, 10, 150, 287, 150); // across the sheet above the title block
        b.Bom(new Box(226, 10, 287, 122),
            new BomColumn("ITEM", 8, "item", TextAnchor.Center), new BomColumn("DESCRIPTION", 35, "description"),
            new BomColumn("QTY", 7, "qty", TextAnchor.Center), new BomColumn("KG", 11, "weight", TextAnchor.Right));
        // Three revision rows: the 28 high box less the 7 high header gives (28 - 7) / 3 = 7 per
        // row.
        b.Revisions(new Box(226, 122, 287, 150), 3);
        // title block, four rows across the sheet
        b.Cell("client", "CLIENT", 10, 150, 100, 162);
        b.Cell("project", "PROJECT", 100, 150, 190, 162);
        b.Cell("project_no", "PROJECT NO", 190, 150, 287, 162);
        b.Cell("title", "SYSTEM / TITLE", 10, 162, 100, 174);
        b.Cell("line_no", "LINE NO", 100, 162, 145, 174);
        b.Cell("size", "SIZE", 145, 162, 190, 174);
        b.Cell("spec", "SPEC / CLASS", 190, 162, 238, 174);
        b.Cell("fluid", "FLUID", 238, 162, 287, 174);
        b.Cell("insulation", "INSULATION", 10, 174, 55, 186);
        b.Cell("tracing", "TRACING", 55, 174, 100, 186);
        b.Cell("weight", "WEIGHT (kg)", 100, 174, 145, 186);
        b.Cell("cg", "CG (mm)", 145, 174, 238, 186);
        b.Cell("finishes", "FINISH", 238, 174, 287, 186);
        // The last argument is the value's text height: the spool number is written at 5 instead
        // of the default 3.2.
        b.Cell("spool", "SPOOL", 10, 186, 80, 200, 5);
        b.Cell("drawn", "DRAWN", 80, 186, 110, 200);
        b.Cell("checked", "CHECKED", 110, 186, 140, 200);
        b.Cell("approved", "APPROVED", 140, 186, 170, 200);
        b.Cell("date", "DATE", 170, 186, 200, 200);
        b.Cell("scale", "SCALE", 200, 186, 225, 200);
        b.Cell("sheet", "SHEET", 225, 186, 255, 200);
        b.Cell("revision", "REV", 255, 186, 287, 200);
        // gizmo mounted top left
        return b.Build("Standard",
            "Oil and gas: materials on the right with a revision block, wide title block at the bottom.",
            new Box(12, 12, 224, 148),
            new GizmoSpot(new Pt(34, 40), 16), new[] { "E", "N", "UP" });
    }

    /// <summary>Isogen style: drawing area first, material list and title block in a band along the bottom.</summary>
    public static SheetTemplate Isogen()
    {
        var b = new Builder();
        b.Frame();
        // y = 140 ends the drawing area, and x = 190 splits the bottom band into material list on
        // the left and title block on the right.
        b.Seg(LayerBlock, 10, 140, 287, 140);
        b.Seg(LayerBlock, 190, 140, 190, 200);
        // Column widths 12+12+20+136 = 180 fill the band from x = 10 to 190.
        b.Bom(new Box(10, 140, 190, 200),
            new BomColumn("ITEM", 12, "item", TextAnchor.Center), new BomColumn("QTY", 12, "qty", TextAnchor.Center),
            new BomColumn("SIZE", 20, "size", TextAnchor.Center), new BomColumn("DESCRIPTION", 136, "description"));
        // title block
        b.Cell("spool", "PIPELINE REFERENCE", 190, 140, 287, 152, 3.8);
        b.Cell("project_no", "DRAWING NO", 190, 152, 239, 164);
        b.Cell("sheet", "SHEET", 239, 152, 287, 164);
        b.Cell("revision", "REV", 190, 164, 239, 176);
        b.Cell("date", "DATE", 239, 164, 287, 176);
        b.Cell("project", "PROJECT", 190, 176, 239, 188);
        b.Cell("client", "CLIENT", 239, 176, 287, 188);
        b.Cell("drawn", "DRAWN", 190, 188, 239, 200);
        b.Cell("weight", "WEIGHT (kg)", 239, 188, 287, 200);
        return b.Build("Isogen",
            "Like the sheets ISOGEN makes: the drawing takes the sheet, material list and title block in a band at the bottom.",
            new Box(12, 12, 285, 138),
            new GizmoSpot(new Pt(34, 34), 14), new[] { "E", "N", "UP" });
    }

    /// <summary>Ship piping: yard number, owner, the system, weight, centre of gravity and the Fwd / Ps / Top axis set.</summary>
    public static SheetTemplate Shipyard()
    {
        var b = new Builder();
        b.Frame();
        // The list is 287 - 216 = 71 wide, matching its five columns 8+34+7+11+11, and runs down
        // to y = 150 since there is no revision block.
        b.Seg(LayerBlock, 216, 10, 216, 150);
        b.Seg(LayerBlock, 10, 150, 287, 150);
        b.Bom(new Box(216, 10, 287, 150),
            new BomColumn("ITEM", 8, "item", TextAnchor.Center), new BomColumn("DESCRIPTION", 34, "description"),
            new BomColumn("QTY", 7, "qty", TextAnchor.Center), new BomColumn("LENGTH", 11, "length", TextAnchor.Right),
            new BomColumn("KG", 11, "weight", TextAnchor.Right));
        // title block along the bottom
        b.Cell("project", "PROJECT", 10, 150, 105, 162);
        b.Cell("client", "CLIENT", 105, 150, 175, 162);
        b.Cell("owner", "OWNER", 175, 150, 231, 162);
        b.Cell("yard_no", "YARD NO", 231, 150, 287, 162);
        b.Cell("title", "SYSTEM / TITLE", 10, 162, 105, 174);
        b.Cell("project_no", "PROJECT NO", 105, 162, 150, 174);
        b.Cell("finishes", "FINISHES", 150, 162, 287, 174);
        b.Cell("weight", "WEIGHT (kg)", 10, 174, 55, 186);
        b.Cell("cg", "CG (mm)", 55, 174, 145, 186);
        b.Cell("date", "DATE", 145, 174, 190, 186);
        b.Cell("drawn", "DRAWN", 190, 174, 235, 186);
        b.Cell("checked", "CHECKED", 235, 174, 287, 186);
        b.Cell("spool", "SPOOL", 10, 186, 105, 200, 5);
        b.Cell("revision", "REV", 105, 186, 140, 200);
        b.Cell("scale", "SCALE", 140, 186, 175, 200);
        b.Cell("sheet", "SHEET", 175, 186, 210, 200);
        b.Cell("company", "COMPANY", 210, 186, 287, 200);
        return b.Build("Shipyard",
            "Ship piping: yard number, owner, system, weight, CG and finishes; cut lengths and weights in the list; axes marked Fwd / Ps / Top.",
            new Box(12, 12, 214, 148),
            new GizmoSpot(new Pt(36, 40), 16), new[] { "FWD", "PS", "TOP" });
    }

    public static IReadOnlyList<SheetTemplate> All { get; } =
        new[] { Standard(), Isogen(), Shipyard() };

    /// <summary>
    /// Each template uses a fresh Builder, so the segment set and field list start empty for every
    /// sheet.
    /// </summary>
    private sealed class Builder
    {
        /// <summary>
        /// Holds the table from the latest Bom call; stays null when Bom is never called, and Build
        /// passes it on as is.
        /// </summary>
        private BomTable? _bom;

        private readonly IsoSheet _sheet = new IsoSheet();

        /// <summary>
        /// Fields in the order added: one per Cell, and one per column per row from Revisions.
        /// </summary>
        private readonly List<FieldDef> _fields = new List<FieldDef>();

        // drawn segments, to draw each shared line once
        private readonly HashSet<(long, long, long, long)> _drawn = new HashSet<(long, long, long, long)>();

        /// <summary>
        /// Labels go on colour 8 and everything else on white; the third argument is lighter for
        /// text layers (0.18) than for the border (0.50).
        /// </summary>
        public Builder()
        {
            _sheet.AddLayer(LayerFrame, AciColor.White, 0.50);
            _sheet.AddLayer(LayerBlock, AciColor.White, 0.35);
            _sheet.AddLayer(LayerLabels, 8, 0.18);
            _sheet.AddLayer(LayerBom, AciColor.White, 0.25);
            _sheet.AddLayer(LayerBomText, AciColor.White, 0.18);
            _sheet.AddLayer(LayerOrient, AciColor.White, 0.25);
        }

        /// <summary>
        /// The border runs 10 to 287 across and 10 to 200 down inside the 297 by 210 sheet. Its
        /// sides are added directly, not through Seg, so they are not entered in _drawn.
        /// </summary>
        public void Frame()
        {
            var o = new Pt(10, 10);
            var s = new Pt(287, 200);
            foreach (var (p, q) in new (Pt, Pt)[]
                     { (o, new Pt(s.X, o.Y)), (new Pt(s.X, o.Y), s), (s, new Pt(o.X, s.Y)), (new Pt(o.X, s.Y), o) })
                _sheet.Add(new IsoLine(LayerFrame, p, q));
        }

        public void Seg(string layer, double x0, double y0, double x1, double y1)
        {
            // Coordinates are keyed in hundredths, so ends closer than about 0.005 count as the
            // same point.
            long K(double v) => (long)Math.Round(v * 100);
            var a = (K(x0), K(y0));
            var b = (K(x1), K(y1));
            // Ends are ordered by x, then y, so a segment and its reverse share a key. CLIENT's
            // right edge (100,150)-(100,162) and PROJECT's left edge (100,162)-(100,150) both key
            // as (10000,15000,10000,16200), so only the first is drawn. Only whole identical
            // segments match, so a shorter line lying on a longer one is still drawn.
            if (a.Item1 > b.Item1 || (a.Item1 == b.Item1 && a.Item2 > b.Item2))
            {
                (a, b) = (b, a);
            }
            if (!_drawn.Add((a.Item1, a.Item2, b.Item1, b.Item2)))
            {
                return;
            }
            // The drawn line keeps the caller's direction; only the key is reordered.
            _sheet.Add(new IsoLine(layer, new Pt(x0, y0), new Pt(x1, y1)));
        }

        public void Text(string layer, double x, double y, string value, double height, TextAnchor anchor = TextAnchor.Left)
            => _sheet.Add(new IsoText(layer, new Pt(x, y), value, height, 0, 0, anchor));

        public void Cell(string name, string label, double x0, double y0, double x1, double y1, double valueHeight = 3.2)
        {
            Seg(LayerBlock, x0, y0, x1, y0);
            Seg(LayerBlock, x1, y0, x1, y1);
            Seg(LayerBlock, x1, y1, x0, y1);
            Seg(LayerBlock, x0, y1, x0, y0);
            if (label.Length > 0)
            {
                // The label sits near the cell's top left at height 2.3. An empty label draws no
                // text but still records the field.
                Text(LayerLabels, x0 + 1, y0 + 3.2, label, 2.3);
            }
            // The field's box is the whole cell, and the value is laid out there at valueHeight.
            _fields.Add(new FieldDef(name, label, new Box(x0, y0, x1, y1), valueHeight));
        }

        public void Bom(Box area, params BomColumn[] columns)
        {
            var table = new BomTable(area, columns);
            _bom = table;
            Seg(LayerBom, area.X0, area.Y0, area.X1, area.Y0);
            Seg(LayerBom, area.X1, area.Y0, area.X1, area.Y1);
            Seg(LayerBom, area.X1, area.Y1, area.X0, area.Y1);
            Seg(LayerBom, area.X0, area.Y1, area.X0, area.Y0);
            Seg(LayerBom, area.X0, area.Y0 + table.HeaderHeight, area.X1, area.Y0 + table.HeaderHeight);
            // Whole rows that fit under the header, rounded down; the 1e-6 stops an exact fit
            // computed as 2.9999… from losing a row.
            int rows = (int)((area.Height - table.HeaderHeight) / table.RowHeight + 1e-6);
            for (int r = 1; r <= rows; r++)
            {
                double y = area.Y0 + table.HeaderHeight + r * table.RowHeight;
                // A row line landing on the bottom edge would repeat the outline, so it is
                // skipped.
                if (y < area.Y1 - 1e-6)
                {
                    Seg(LayerBom, area.X0, y, area.X1, y);
                }
            }
            double x = area.X0;
            foreach (var c in columns)
            {
                // Each column draws only its left edge; the outline's right side closes the last
                // column, so the widths must add up to the box width to meet it.
                Seg(LayerBom, x, area.Y0, x, area.Y1);
                // Header x by anchor: the column's centre, 1 in from its right, or 1 in from its
                // left. For Standard's KG column, x = 226+8+35+7 = 276 and width 11, so
                // right-anchored text sits at 276 + 11 - 1 = 286.
                double hx = c.Anchor == TextAnchor.Center ? x + c.Width / 2 : c.Anchor == TextAnchor.Right ? x + c.Width - 1 : x + 1;
                Text(LayerBomText, hx, area.Y0 + table.HeaderHeight - 2.2, c.Header, 2.4, c.Anchor);
                x += c.Width;
            }
        }

        public void Revisions(Box area, int rows)
        {
            double head = 7;
            // The rows share the height left under the 7 high header evenly; with rows = 0 the
            // division gives no finite height.
            double rowH = (area.Height - head) / rows;
            double[] widths = { 9, 16, 28, 8 };
            string[] fields = { "rev", "date", "desc", "by" };
            string[] headers = { "REV", "DATE", "DESCRIPTION", "BY" };
            // No outer sides are drawn here: in Standard, the x = 226 line and the frame supply
            // the block's left and right sides.
            Seg(LayerBom, area.X0, area.Y0, area.X1, area.Y0);
            Seg(LayerBom, area.X0, area.Y0 + head, area.X1, area.Y0 + head);
            for (int i = 1; i <= rows; i++)
            {
                Seg(LayerBom, area.X0, area.Y0 + head + i * rowH, area.X1, area.Y0 + head + i * rowH);
            }
            double x = area.X0;
            for (int i = 0; i < widths.Length; i++)
            {
                Seg(LayerBom, x, area.Y0, x, area.Y1);
                Text(LayerBomText, x + 1, area.Y0 + head - 2.2, headers[i], 2.4);
                for (int r = 0; r < rows; r++)
                {
                    // Each cell of each row becomes an unlabelled field named by row and column,
                    // from rev1_rev to rev3_by for three rows, with value height 2.4.
                    _fields.Add(new FieldDef($"rev{r + 1}_{fields[i]}", "",
                        new Box(x, area.Y0 + head + r * rowH, x + widths[i], area.Y0 + head + (r + 1) * rowH), 2.4));
                }
                x += widths[i];
            }
        }

        /// <summary>
        /// Every template is 297 by 210. The drawing area, gizmo spot and axis labels come from the
        /// caller; everything else comes from this Builder.
        /// </summary>
        public SheetTemplate Build(string name, string description, Box drawingArea,
            GizmoSpot? gizmo, string[]? axisLabels) =>
            new SheetTemplate(name, description, 297, 210, _sheet, drawingArea, _fields, _bom, gizmo, axisLabels);
    }
}
