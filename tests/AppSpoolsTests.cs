using System.Text.Json;
using System.Windows.Forms;
using Workbench.App;
using Workbench.Piping.Pcf;
using Workbench.Piping.PcfImport;
using Xunit;

namespace Workbench.Tests;

public class AppSpoolsTests : AppTestBase
{
    const string Push = "window.workbenchSpools && window.workbenchSpools.set(";

    static string[] Names(JsonElement model) => model.GetProperty("spools").EnumerateArray().Select(s => s.GetProperty("name").GetString()!).ToArray();

    /// <summary>The test's piping model open, and its spools read by opening the Spools window.</summary>
    MainForm Spooled(out JsonElement pushed)
    {
        string ifc = Path.Combine(_dir, "model.ifc");
        PcfIfcWriter.Write(ifc, "model", PipingTests.Model);
        var form = Window(true, ifc);
        Post(form, "{\"type\":\"window\",\"id\":\"spools\",\"open\":true}");
        pushed = Pushed(form, Push, 1);
        return form;
    }

    [Fact]
    public void SpoolsAreReadFollowTheMovesAndLeaveWithTheModel() => OnUiThread(() =>
    {
        using var form = Spooled(out var pushed);
        // The model's own spools, with the unassigned pipes proposed under the default rules.
        var model = Assert.Single(pushed.EnumerateArray());
        Assert.Equal("model.ifc", model.GetProperty("model").GetString());
        Assert.Equal(new[] { "Ballast.001", "Ballast.002", "S1", "S2" }, Names(model));
        Assert.True(model.GetProperty("spools")[0].GetProperty("proposed").GetBoolean());
        var (_, net, own) = form.AnalyzeModel("m", null, File.OpenRead(Path.Combine(_dir, "model.ifc")), ".ifc");
        Assert.Equal((9, "S1 S2"), (net.Components.Count, string.Join(" ", own.Spools.Select(s => s.Name))));

        Post(form, "{\"type\":\"spools\",\"action\":\"edits\",\"model\":\"model.ifc\",\"edits\":{\"moves\":{\"P3\":\"Ballast.001\"}}}");
        model = Pushed(form, Push, 2)[0];
        Assert.Equal(new[] { "Ballast.001", "S1", "S2" }, Names(model));
        Assert.Equal(new[] { "P3", "P4" }, model.GetProperty("spools")[0].GetProperty("parts").EnumerateArray().Select(p => p.GetProperty("id").GetString()));

        Post(form, "{\"type\":\"files\",\"action\":\"remove\",\"keys\":[\"model.ifc\"]}");
        Assert.Equal(0, Pushed(form, Push, 3).GetArrayLength());
    });

    [Fact]
    public void ASpoolGoesOutAsPcfAndComesBackAsAModel() => OnUiThread(() =>
    {
        using var form = Spooled(out _);
        string folder = Directory.CreateDirectory(Path.Combine(_dir, "pcf")).FullName;
        var result = form.ExportPcfAsync(folder, "model.ifc", ["S1"], new MainForm.PcfSettings()).GetAwaiter().GetResult();
        Assert.Equal((1, 0), (result.Files, result.Errors));
        var file = Assert.Single(result.Written);
        Assert.Equal(Path.Combine(folder, "S1.pcf"), file);
        Assert.DoesNotContain(PcfValidator.Validate(PcfDocument.Parse(File.ReadAllText(file))), i => i.Severity == PcfSeverity.Error);

        var import = form.ImportPcfAsync(file).GetAwaiter().GetResult();
        Assert.Equal(5, import!.Parts);
        Assert.Equal(new[] { "model.ifc", "S1.ifc" }, Files(form).Keys);
    });

    [Fact]
    public void ProductionReportListsTheSpoolsCutPipes() => OnUiThread(() =>
    {
        using var form = Spooled(out _);
        string html = Path.Combine(_dir, "production.html");
        form.ExportProductionAsync("report", html, "model.ifc", null, null, null).GetAwaiter().GetResult();
        var text = File.ReadAllText(html);
        Assert.All(new[] { "P1", "P2", "B1" }, p => Assert.Contains("<tr><td>" + p + "</td><td>PIPE ", text));
    });
}
