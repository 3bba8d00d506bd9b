/*
 * Exercises the main window's exchange features end to end: comparing two IFC files written from
 * the shared piping model and exporting the difference as HTML and BCSV, exporting mesh and
 * polyline pieces as DXF and importing that file back, turning comments into a BCF package and
 * reading it back, placing a review comment by frame, and a refused BCF export. Most tests run
 * through OnUiThread and check the JSON the form pushes to its page scripts.
 */
using System.Text.Json;
using System.Windows.Forms;
using Workbench.App;
using Workbench.Interop.Cad;
using Workbench.Piping.Model;
using Workbench.Piping.PcfImport;
using Xunit;
using static Workbench.Tests.PipingTests;

namespace Workbench.Tests;

public class AppCompareTests : AppTestBase
{
    [Fact]
    public void AChangedCopyComparesByKindAndIsReported() => OnUiThread(() =>
    {
        string a = Path.Combine(_dir, "a.ifc"), b = Path.Combine(_dir, "b.ifc"), html = Path.Combine(_dir, "diff.html"), bcsv = Path.Combine(_dir, "diff.bcsv");
        PcfIfcWriter.Write(a, "model", Model);
        // P1 heavier, P3 lifted 50 mm, P4 gone and P5 new.
        PcfIfcWriter.Write(b, "model", [.. Model.Take(7).Select(e => e.Name == "P1" ? Part("P1", "PIPE 60.3x3.9", "S1", [V(0, 0), V(1000, 0)], kg: 6) : e),
            Part("P3", "PIPE 60.3x3.9", null, [V(1200, 1240, 50), V(1700, 1240, 50)]), Part("P5", "PIPE 60.3x3.9", null, [V(1100, 1340), V(1100, 2000)])]);
        using var form = Window(true, a, b);
        Until(form.CompareAsync("a.ifc", "b.ifc"));

        var d = Pushed(form, "window.workbenchDiff && window.workbenchDiff.set(");
        // The tuple is added, removed, moved, changed and unchanged; a move of P3 is expected to
        // count apart from a change, and the items below are expected in the order added, removed,
        // moved, changed.
        Assert.Equal((1, 1, 1, 1, 6), (d.GetProperty("added").GetInt32(), d.GetProperty("removed").GetInt32(), d.GetProperty("moved").GetInt32(), d.GetProperty("changed").GetInt32(), d.GetProperty("unchanged").GetInt32()));
        Assert.Equal(["Added P5", "Removed P4", "Moved P3", "Changed P1"], d.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("kind").GetString() + " " + i.GetProperty("name").GetString()));
        // The same difference is exported twice, the flag choosing the format; the HTML report
        // must name every differing element and both compared file names.
        Until(form.ExportDiffAsync(html, bcsv: false));
        Until(form.ExportDiffAsync(bcsv, bcsv: true));
        string report = File.ReadAllText(html);
        Assert.All(new[] { "P5", "P4", "P3", "P1", "a.ifc", "b.ifc" }, n => Assert.Contains(n, report));
        Assert.Contains("<SMARTVIEWSET>", File.ReadAllText(bcsv));
    });

    [Fact]
    public void PiecesExportAsDxfThatImportsAsOneModel() => OnUiThread(() =>
    {
        string dxf = Path.Combine(_dir, "out.dxf");
        // Vertices and points are flat x, y, z triples, so the mesh has three vertices and the
        // polyline three points; the third point, (500, 300, 20), is what the read-back check at
        // the end looks for.
        using var page = JsonDocument.Parse("""
            {"pieces":[{"name":"S1","layer":"Spool 1","meshes":[{"vertices":[0,0,0, 100,0,0, 100,100,50],"triangles":[0,1,2]}],
              "polylines":[{"points":[0,0,0, 500,0,0, 500,300,20],"closed":true}]}]}
            """);
        var pieces = MainForm.ReadPieces(page.RootElement);
        using var form = Window(true);
        Until(form.ExportCadAsync(dxf, false, pieces));

        var back = CadDwgDxfReader.Read(dxf);
        Assert.Equal(new ImportedPoint(500, 300, 20), back.LooseEntities.Single(e => e.Kind == "POLYLINE").Geometry.Polylines.Single().Points[2]);
        Assert.Equal((0, 1, 2), back.LooseEntities.Single(e => e.Kind == "MESH").Geometry.Meshes.Single().Triangles.Single());

        Until(form.ImportCadAsync(dxf));
        // Importing the DXF is expected to yield exactly one model, named after the DXF file with
        // the .ifc extension.
        Assert.Equal(["out.ifc"], Files(form).Keys);
        var r = Pushed(form, "window.workbenchCadio && window.workbenchCadio.imported(");
        // Two entities: the one polyline and the one mesh of the single piece.
        Assert.Equal((2, "out.ifc"), (r.GetProperty("entities").GetInt32(), r.GetProperty("ifc").GetString()));
    });

    [Fact]
    public void CommentsGoOutAsBcfAndComeBack()
    {
        const string comments = """{"comments":[{"guid":"g1","text":"Leak at F1","position":[1,2,3],"status":"Open"}]}""";
        // One comment gives one topic; the returned bytes are read straight back below.
        var (data, topics) = MainForm.BuildBcf(comments);
        Assert.Equal(1, topics);
        var (json, _, warnings) = MainForm.ReadBcf(new MemoryStream(data));
        Assert.Empty(warnings);
        var c = JsonDocument.Parse(json).RootElement.GetProperty("comments").EnumerateArray().Single();
        // The position is compared as doubles joined by commas, so [1,2,3] must come back as
        // exactly 1, 2 and 3.
        Assert.Equal(("g1", "Leak at F1", "1,2,3"), (c.GetProperty("guid").GetString(), c.GetProperty("text").GetString(), string.Join(",", c.GetProperty("position").EnumerateArray().Select(p => p.GetDouble()))));
    }

    [Fact]
    public void TheReviewReportPlacesACommentOnAPipeByFrame() => OnUiThread(() =>
    {
        using var form = Spooled();
        AddFrames(form);
        // P4 runs from (1100, 1340) to (1100, 2340): its centre is 100 mm short of frame 2.
        string report = form.BuildReviewReport("""{"comments":[{"text":"Leak","piece":"P4","model":"model.ifc","position":[9,9,9]}]}""", null, ShipReferences.Empty);
        // The comment's own position [9,9,9] is expected not to decide the frame; the report
        // places it from P4's centre, 100 mm short of frame 2.
        Assert.Contains("FR2 -100", report);
    });

    [Fact]
    public void ABcfExportInTheFreeStateWritesNothingAndSaysWhy() => OnUiThread(() =>
    {
        using var form = Window(false);
        var shown = new List<string>();
        // The refusal is a message box; the timer reads (Mono's text field) and closes whatever window comes up.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The private field msgbox_text is read by reflection; if it is absent the entry has
            // an empty text and the StartsWith check below fails.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) { shown.Add(f.GetType().Name + ": " + f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f)); f.Close(); }
        };
        timer.Start();
        Post(form, """{"type":"bcf","action":"export","comments":"{\"comments\":[{\"text\":\"x\"}]}"}""");
        // Assert.Single requires exactly one other window to have opened during the post.
        Assert.StartsWith("MessageBoxForm: BCF exchange needs", Assert.Single(shown));
        // No script mentioning workbenchComments may be pushed to the page once the export is
        // refused.
        Assert.DoesNotContain(Page(form).Scripts, s => s.Contains("workbenchComments"));
    });
}
