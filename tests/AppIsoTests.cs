/*
 * Drives isometric drawing through the main window the way the page does. A posted JSON request
 * makes the window push an SVG back through a script call, and the tests pick that SVG apart by
 * layer group. The same request, parsed into an IsoRequest, feeds the HTML and DXF exports. The
 * batch path, started from command-line style arguments, is checked through its log file and the
 * process exit code.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ACadSharp.IO;
using Workbench.App;
using Xunit;

namespace Workbench.Tests;

public class AppIsoTests : AppTestBase
{
    /// <summary>
    /// Request fields shared by the generate calls and the exports, kept without braces so callers
    /// can append more fields after it.
    /// </summary>
    const string S1 = "\"model\":\"model.ifc\",\"spool\":\"S1\",\"scope\":\"spool\",\"view\":\"North\"";

    /// <summary>The SVG of the sheet the page was shown last, after handing it the request.</summary>
    static string Generate(MainForm form, string more = "")
    {
        // Counting the show calls before posting lets Pushed wait for exactly the next one: with
        // two earlier pushes it waits for the third, so an SVG from an earlier request is never
        // read.
        const string show = "window.workbenchIso && window.workbenchIso.show(";
        int shown = Page(form).Scripts.Count(s => s.StartsWith(show));
        Post(form, "{\"type\":\"iso\",\"action\":\"generate\"," + S1 + more + "}");
        return Pushed(form, show, shown + 1).GetProperty("svg").GetString()!;
    }

    /// <summary>
    /// Takes the text from the layer's opening group tag up to the first closing group tag after
    /// it; a layer that is absent yields an empty string, which then fails the Contains checks.
    /// </summary>
    static string Layer(string svg, string name) => Regex.Match(svg, "<g id=\"layer-" + name + "\".*?</g>", RegexOptions.Singleline).Value;

    [Fact]
    public void ASpoolIsDrawnForThePageAndExportedAsHtmlAndDxf() => OnUiThread(() =>
    {
        using var form = Spooled();
        string svg = Generate(form);
        Assert.Contains("<line", Layer(svg, "PIPING-PIPE"));
        // The optional F lets the weld number pass with or without that prefix.
        Assert.Matches(">F?W1<", Layer(svg, "WELDNUMBERS"));
        Assert.Contains(">1120<", Layer(svg, "DIMENSIONS"));

        using var req = JsonDocument.Parse("{" + S1 + "}");
        var request = MainForm.IsoRequest.From(req.RootElement);
        string html = Path.Combine(_dir, "iso.html");
        Assert.StartsWith("1 sheet(s) written", Until(form.ExportIsoHtmlAsync(html, request)).Message);
        // The exported HTML holds the page's SVG once every data-tag and data-group attribute is
        // stripped from it.
        Assert.Contains(Regex.Replace(svg, " data-(tag|group)=\"[^\"]*\"", ""), File.ReadAllText(html));

        var dxf = Until(form.ExportIsoDxfAsync(Path.Combine(_dir, "dxf"), request));
        // One spool gives exactly one DXF, named after the spool, inside the requested folder.
        Assert.Equal(new[] { Path.Combine(_dir, "dxf", "S1.dxf") }, dxf.Written);
        using var reader = CadReaderFactory.CreateReader(dxf.Written[0]);
        // Subset passes when all four expected layer names are among the layers read back from the
        // DXF.
        Assert.Subset(reader.Read().Layers.Select(l => l.Name).ToHashSet(), new HashSet<string> { "PIPING-PIPE", "WELDNUMBERS", "DIMENSIONS", "TITLEBLOCK" });
    });

    [Fact]
    public void FrameFilesAndReferenceCsvsNameTheEnds() => OnUiThread(() =>
    {
        using var form = Spooled();
        // Each call regenerates the sheet with endPositions switched on, with any extra request
        // fields appended after it.
        string Ends(string more = "") => Layer(Generate(form, ",\"endPositions\":true" + more), "ENDLABELS");
        Assert.Contains(">X 0<", Ends());

        AddFrames(form);
        // Once frame files are loaded, the end label changes from an X coordinate to the nearest
        // frame name plus an offset.
        Assert.Contains(">FR0 +0<", Ends());

        string csv = "Name,Position\nF10,0\nF11,600\n", file = Path.Combine(_dir, "frames.csv");
        File.WriteAllText(file, csv);
        form.ImportReferenceFiles([file]);
        var pushed = Pushed(form, "window.workbenchRefs && window.workbenchRefs.set(");
        Assert.Equal(csv, pushed.GetProperty("refs").GetProperty("frames").GetString());
        // The spacing follows from the CSV: F10 at 0 and F11 at 600 are 600 apart.
        Assert.Equal(600, pushed.GetProperty("frameSpacing").GetDouble(), 6);
        // Frames handed in through the request's refs name the end F10 instead of FR0.
        Assert.Contains(">F10 +0<", Ends(",\"refs\":{\"frames\":" + JsonSerializer.Serialize(csv) + "}"));
    });

    [Fact]
    public void TheBatchWithoutAnOutFolderLogsItsErrorAndFails() => OnUiThread(() =>
    {
        string log = Path.Combine(Path.GetTempPath(), "export-iso.log");
        // Deleting the log first keeps text from an earlier run from satisfying the check below.
        File.Delete(log);
        try
        {
            var form = new MainForm([], Licence(true));
            form.ReadBatchIso(["--export-iso", "model.ifc", "--dxf", "FR3.ifc"]);
            Shown(form);
            // The batch run closes the window by itself; the test only waits for that.
            Until(() => form.IsDisposed);
            Assert.Contains("ERROR: System.InvalidOperationException: --out <folder> is missing", File.ReadAllText(log));
            Assert.Equal(1, Environment.ExitCode);

            // A log that cannot be written still ends the run with its exit code.
            Environment.ExitCode = 0;
            // A directory standing under the log's file name inside the out folder means the log
            // file cannot be created there.
            Directory.CreateDirectory(Path.Combine(_dir, "export-iso.log"));
            var free = new MainForm([], Licence(false));
            free.ReadBatchIso(["--export-iso", "model.ifc", "--out", _dir]);
            Shown(free);
            Until(() => free.IsDisposed);
            Assert.Equal(1, Environment.ExitCode);
        }
        finally { Environment.ExitCode = 0; File.Delete(log); }
    });
}
