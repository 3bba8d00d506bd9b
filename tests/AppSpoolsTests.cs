/*
 * Exercises spool handling on a window opened with the shared piping model. It checks the spool
 * list pushed to the page on opening, after a part move and after the model is removed. It also
 * exports one spool as PCF, validates the file and imports it back as a new model, and writes a
 * production HTML report.
 */
using Workbench.App;
using Workbench.Piping.Pcf;
using Xunit;

namespace Workbench.Tests;

public class AppSpoolsTests : AppTestBase
{
    [Fact]
    public void SpoolsAreReadFollowTheMovesAndLeaveWithTheModel() => OnUiThread(() =>
    {
        using var form = Spooled();
        // The model's own spools, with the unassigned pipes proposed under the default rules.
        var model = Assert.Single(Pushed(form, SpoolsPush, 1).EnumerateArray());
        Assert.Equal("model.ifc", model.GetProperty("model").GetString());
        // The Ballast spools are the ones proposed for unassigned pipes, while S1 and S2 are the
        // model's own.
        Assert.Equal(["Ballast.001 True", "Ballast.002 True", "S1 False", "S2 False"],
            model.GetProperty("spools").EnumerateArray().Select(s => s.GetProperty("name").GetString() + " " + s.GetProperty("proposed").GetBoolean()));

        // After P3 is moved into Ballast.001, Ballast.002 no longer appears and Ballast.001 lists
        // both P3 and P4.
        Post(form, "{\"type\":\"spools\",\"action\":\"edits\",\"model\":\"model.ifc\",\"edits\":{\"moves\":{\"P3\":\"Ballast.001\"}}}");
        model = Pushed(form, SpoolsPush, 2)[0];
        Assert.Equal(["Ballast.001", "S1", "S2"], model.GetProperty("spools").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
        Assert.Equal(new[] { "P3", "P4" }, model.GetProperty("spools")[0].GetProperty("parts").EnumerateArray().Select(p => p.GetProperty("id").GetString()));

        Post(form, "{\"type\":\"files\",\"action\":\"remove\",\"keys\":[\"model.ifc\"]}");
        // Removing the model leaves the third push as an empty array.
        Assert.Equal(0, Pushed(form, SpoolsPush, 3).GetArrayLength());
    });

    [Fact]
    public void ASpoolGoesOutAsPcfAndComesBackAsAModel() => OnUiThread(() =>
    {
        using var form = Spooled();
        string folder = Directory.CreateDirectory(Path.Combine(_dir, "pcf")).FullName;
        var result = Until(form.ExportPcfAsync(folder, "model.ifc", ["S1"], new MainForm.PcfSettings()));
        // The tuple checks one file written and no errors in a single assertion.
        Assert.Equal((1, 0), (result.Files, result.Errors));
        var file = Assert.Single(result.Written);
        Assert.Equal(Path.Combine(folder, "S1.pcf"), file);
        // Only issues of error severity fail the check; warnings from the validator are allowed.
        Assert.DoesNotContain(PcfValidator.Validate(PcfDocument.Parse(File.ReadAllText(file))), i => i.Severity == PcfSeverity.Error);

        // The five parts read back are added as a second model named after the file, S1.ifc.
        Assert.Equal(5, Until(form.ImportPcfAsync(file))!.Parts);
        Assert.Equal(new[] { "model.ifc", "S1.ifc" }, Files(form).Keys);
    });

    [Fact]
    public void ProductionReportListsTheSpoolsCutPipes() => OnUiThread(() =>
    {
        using var form = Spooled();
        string html = Path.Combine(_dir, "production.html");
        Until(form.ExportProductionAsync("report", html, "model.ifc", null, null, null));
        var text = File.ReadAllText(html);
        // Each cut pipe gets a table row that starts with its id followed by a PIPE size cell.
        Assert.All(new[] { "P1", "P2", "B1" }, p => Assert.Contains("<tr><td>" + p + "</td><td>PIPE ", text));
    });
}
