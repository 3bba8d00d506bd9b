using System.Globalization;
using Workbench.Drawing;
using Workbench.Drawing.Sheets;
using Xunit;

namespace Workbench.Tests;

public sealed class DrawingTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wb-drawing-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A small spool drawing on the Standard sheet: two tagged pipe lines, a label, one
    /// balloon, one dimension and a 3D picture of 4 by 3 pixels.</summary>
    static ComposedSheet Sheet(byte[]? picture = null)
    {
        var drawing = new IsoSheet();
        drawing.AddLayer("PIPE", 6, 0.35);
        drawing.Add(new IsoLine("PIPE", new Pt(0, 0), new Pt(100, 0)) { Tag = "P1" });
        drawing.Add(new IsoLine("PIPE", new Pt(100, 0), new Pt(100, -60), LineStyle.Dashed) { Tag = "P2" });
        drawing.Add(new IsoText("PIPE", new Pt(40, 10), "DN100", 3));
        var content = new SheetContent
        {
            Drawing = drawing,
            Balloons = [new BalloonItem("1", ["P1"])],
            Dimensions = [new DimensionItem(new Pt(0, 0), new Pt(100, 0), "1000", new Pt(0, 1))],
            Picture = new View3D(picture ?? [1, 2, 3], "image/png", 4, 3),
        };
        content.Fields["client"] = "ACME & Sons";
        return SheetComposer.Compose(SheetTemplates.Standard(), content);
    }

    /// <summary>The group code / value pairs of an ASCII DXF.</summary>
    static List<(int Code, string Value)> Pairs(string path)
    {
        var lines = File.ReadAllLines(path);
        var pairs = new List<(int, string)>();
        for (var i = 0; i + 1 < lines.Length; i += 2) pairs.Add((int.Parse(lines[i].Trim()), lines[i + 1].Trim()));
        return pairs;
    }

    static bool Has(List<(int Code, string Value)> entity, int code, double value) =>
        entity.Any(p => p.Code == code && Math.Abs(double.Parse(p.Value, CultureInfo.InvariantCulture) - value) < 1e-9);

    /// <summary>The entities of the ENTITIES section, each as its pairs.</summary>
    static List<List<(int Code, string Value)>> Entities(List<(int Code, string Value)> pairs)
    {
        var start = pairs.FindIndex(p => p == (2, "ENTITIES"));
        var result = new List<List<(int, string)>>();
        for (var i = start + 1; pairs[i] != (0, "ENDSEC"); i++)
            if (pairs[i].Code == 0) result.Add([pairs[i]]); else result[^1].Add(pairs[i]);
        return result;
    }

    [Fact]
    public void ComposedSheetWritesSvg()
    {
        var composed = Sheet();
        Assert.Equal("1", Assert.Single(composed.Balloons).Item);
        Assert.Single(composed.Dimensions);

        var svg = SvgWriter.Write(composed.Sheet, new SvgOptions { Paper = (297, 210), DataAttributes = true });
        Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 297 210\" width=\"297mm\"", svg);
        foreach (var layer in new[] { "BORDER", "TITLEBLOCK", "TITLEVALUES", "PIPE", "BALLOONS", "DIMENSIONS", "VIEW3D", "PAPER-LIMIT" })
            Assert.Contains($"<g id=\"layer-{layer}\"", svg);
        Assert.Contains(">ACME &amp; Sons</text>", svg);
        Assert.Contains(">1000</text>", svg);
        Assert.Contains("stroke-dasharray=\"8 5\" data-tag=\"P2\"", svg);
        // The balloon: its circle and number carry the tag of the line it points at.
        Assert.Matches("<circle [^>]* data-tag=\"P1\" data-group=\"balloon:1\"/>", svg);
        Assert.Contains(">1</text>", svg);
        Assert.Contains("<image x=", svg);
        Assert.Contains("href=\"data:image/png;base64,AQID\"", svg);
        // Without a paper size the view box is the sheet's bounds plus the margin.
        Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"-2 -2 301 214\"", SvgWriter.Write(composed.Sheet));
    }

    [Fact]
    public void ComposedSheetWritesDxf()
    {
        var sheet = Sheet().Sheet;
        var path = Path.Combine(_dir, "spool.dxf");
        DxfSheetWriter.Write(sheet, path, 210, DxfPictureMode.FileBeside);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_dir, "spool_3d.png")));

        var pairs = Pairs(path);
        var layerTable = pairs.SkipWhile(p => p != (2, "LAYER")).TakeWhile(p => p != (0, "ENDTAB")).ToList();
        foreach (var layer in sheet.Layers) Assert.Contains((2, layer.Name), layerTable);

        var entities = Entities(pairs);
        int Count(string kind) => entities.Count(e => e[0].Value == kind);
        Assert.Equal(sheet.Entities.Count(e => e is IsoLine), Count("LINE"));
        Assert.Equal(sheet.Entities.Count(e => e is IsoCircle { Filled: false }), Count("CIRCLE"));
        Assert.Equal(sheet.Entities.Count(e => e is IsoPolyline { Filled: true, Closed: true, Points.Count: 3 or 4 }), Count("SOLID"));
        // Every sheet text, and a note naming the picture kept beside the file.
        var texts = entities.Where(e => e[0].Value == "TEXT").Select(e => e.First(p => p.Code == 1).Value).ToList();
        Assert.Equal(sheet.Entities.OfType<IsoText>().Select(t => t.Value).Append("3D view: spool_3d.png (IMAGEATTACH)").OrderBy(s => s, StringComparer.Ordinal),
            texts.OrderBy(s => s, StringComparer.Ordinal));
        // The frame's top edge at y 10 lies at 200 with y turned up; a dashed pipe line names its line type.
        Assert.Contains(entities, e => e[0].Value == "LINE" && e.Contains((8, "BORDER")) && Has(e, 10, 10) && Has(e, 20, 200) && Has(e, 21, 200));
        Assert.Contains(entities, e => e[0].Value == "LINE" && e.Contains((8, "PIPE")) && e.Contains((6, "DASHED")));
        Assert.Contains(entities, e => e[0].Value == "LINE" && e.Contains((8, "PIPE")) && !e.Any(p => p.Code == 6));
    }

    [Fact]
    public void PictureEmbedsAsOleObject()
    {
        // A red picture of 4 by 3 pixels.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVR42mP4z8AARww4OQD1MQv13XpUDQAAAABJRU5ErkJggg==");
        var path = Path.Combine(_dir, "ole.dxf");
        DxfSheetWriter.Write(Sheet(png).Sheet, path, 210);
        Assert.False(File.Exists(Path.Combine(_dir, "ole_3d.png")));

        var pairs = Pairs(path);
        Assert.Contains((1, "AC1027"), pairs);
        var frame = Assert.Single(Entities(pairs), e => e[0].Value == "OLE2FRAME");
        Assert.Equal("2", frame.First(p => p.Code == 73).Value);
        var hex = string.Concat(frame.Where(p => p.Code == 310).Select(p => p.Value));
        Assert.Equal(int.Parse(frame.First(p => p.Code == 90).Value) * 2, hex.Length);
        // The compound file after the frame header, its native stream the picture as a 24-bit
        // BMP of 90 bytes, its size first.
        Assert.True(hex.IndexOf("D0CF11E0A1B11AE1", StringComparison.Ordinal) > 0);
        Assert.Contains("5A000000424D5A000000", hex);
    }

    [Fact]
    public void DxfTitleBlockImportsAsTemplate()
    {
        // The Standard sheet as a CAD file, without its orientation mark, with one value placeholder added.
        var sheet = SheetComposer.Compose(SheetTemplates.Standard(), new SheetContent()).Sheet;
        sheet.RemoveAll(e => e.Layer == SheetTemplates.LayerOrient);
        sheet.Add(new IsoText(SheetComposer.LayerValues, new Pt(20, 197), "{sheet_code}", 3));
        var path = Path.Combine(_dir, "sheet.dxf");
        DxfSheetWriter.Write(sheet, path, 210);

        var (t, notes) = SheetTemplateImporter.Import(path, "sheet");
        Assert.Equal(("sheet", 297.0, 210.0), (t.Name, t.Width, t.Height));
        Assert.NotEmpty(notes);
        var fields = t.Fields.ToDictionary(f => f.Name);
        Assert.Equal(new Box(10, 150, 100, 162), fields["client"].Cell);
        // "REV" heads both the revision list and the title block's cell; only the cell has room for a value.
        Assert.Equal(new Box(255, 186, 287, 200), fields["revision"].Cell);
        Assert.Equal(new Pt(20, 197), fields["sheet_code"].ValueAt);
        Assert.Equal(new Box(10, 186, 80, 200), fields["sheet_code"].Cell);
        Assert.Equal("SPOOL", fields["sheet_code"].Label);
        Assert.False(fields.ContainsKey("spool"));
        Assert.Equal(new Box(226, 10, 287, 122), t.Bom.Area);
        Assert.Equal((7.0, 7.0), (t.Bom.HeaderHeight, t.Bom.RowHeight));
        Assert.Equal(new[] { "item", "description", "qty", "weight" }, t.Bom.Columns.Select(c => c.Key));
        Assert.Equal(new Box(12, 12, 224, 148), t.DrawingArea);

        // The imported template composes: values land in their cells, the paper rectangle is its own.
        var content = new SheetContent { Bom = [new BomRow("1", "Pipe DN100", "2")] };
        content.Fields["client"] = "ACME";
        content.Fields["sheet_code"] = "S-1";
        var again = SheetComposer.Compose(t, content);
        Assert.Equal(1, again.RenderedBomRows);
        DxfSheetWriter.ToDocument(again.Sheet);   // every entity, the orientation mark too, on a layer of the sheet
        Assert.Single(again.Sheet.Entities, e => e is IsoPolyline && e.Layer == SheetComposer.LayerPaper);
        var client = Assert.Single(again.Sheet.Entities.OfType<IsoText>(), x => x.Value == "ACME");
        Assert.InRange(client.At.X, 10, 100);
        Assert.InRange(client.At.Y, 150, 162);
        Assert.Equal(new Pt(20, 197), Assert.Single(again.Sheet.Entities.OfType<IsoText>(), x => x.Value == "S-1").At);
    }
}
