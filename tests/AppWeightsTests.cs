/*
 * Runs the weights window end to end on a two-element model: one pipe and one hull item carrying
 * weight, SWBS and CG point as properties. Settings with a load condition are posted, and the
 * pushed weights are checked for groups, lightship CG, condition status and the per-model summary.
 * Then the hull item is excluded and the list filtered to excluded items, which changes the
 * totals. Finally the three export kinds are written.
 */
using Workbench.App;
using Workbench.Core.Weights;
using Workbench.Piping.PcfImport;
using Xunit;
using static Workbench.Tests.PipingTests;

namespace Workbench.Tests;

public class AppWeightsTests : AppTestBase
{
    const string Push = "window.workbenchWeights && window.workbenchWeights.set(";

    [Fact]
    public void WeightsAreComputedEditedAndExported() => OnUiThread(() =>
    {
        string ifc = Path.Combine(_dir, "model.ifc");
        PcfIfcWriter.Write(ifc, "model", [
            Part("P1", "PIPE 60.3x3.9", "S1", [V(0, 0), V(1000, 0)], kg: 10, more: [("CG Point", "x=500, y=0, z=0")]),
            new IfcElementSpec("H1", [], [("Part Name", "H1"), ("Weight", "30 kg"), ("SWBS", "100"), ("CG Point", "x=2500, y=0, z=1000")])]);
        using var form = Window(true, ifc);
        var doc = WeightsDocument.CreateDefault();
        // The condition targets 40 kg at an LCG of 2.09 m.
        doc.Conditions.Add(new LoadCondition("Arrival", true, [], new WeightTarget(Kg: 40, Lcg: 2.09)));
        Post(form, "{\"type\":\"weights\",\"action\":\"settings\",\"settings\":" + doc.ToJson() + "}");
        var w = Pushed(form, Push, 1);

        // Piping by its dry weight, hull by its SWBS; the CG is the weighted mean, in metres.
        Assert.Equal([("Hull", 30.0), ("Piping", 10.0)], w.GetProperty("groups").EnumerateArray()
            .Where(g => g.GetProperty("Items").GetInt32() > 0).Select(g => (g.GetProperty("Name").GetString(), g.GetProperty("kg").GetDouble())));
        // x = (10·0.5 + 30·2.5) / 40 = 80 / 40 = 2.0 m; y is 0; z = (10·0 + 30·1.0) / 40 = 0.75 m.
        Assert.Equal([2.0, 0, 0.75], w.GetProperty("lightship").GetProperty("cg").EnumerateArray().Select(c => c.GetDouble()));
        // 2.0 m against 2.09 m is within the 0.1 m tolerance but past 80 % of it.
        Assert.Equal("Amber", w.GetProperty("conditions")[0].GetProperty("checkStatus").GetString());
        var m = Assert.Single(w.GetProperty("models").EnumerateArray());
        Assert.Equal("{\"key\":\"model.ifc\",\"elements\":2,\"withWeight\":2,\"kg\":40,\"unit\":\"Auto\",\"authored\":\"Millimetre\"}", m.GetRawText());

        // Element keys are taken from the pushed list, looked up by the element name.
        string hull = w.GetProperty("list").GetProperty("elements").EnumerateArray().Single(e => e.GetProperty("name").GetString() == "H1").GetProperty("key").GetString()!;
        Post(form, "{\"type\":\"weights\",\"action\":\"bulk\",\"op\":\"Exclude\",\"keys\":[\"" + hull + "\"]}");
        Post(form, "{\"type\":\"weights\",\"action\":\"list\",\"filter\":\"@excluded\",\"rev\":7}");
        // The bulk exclusion and the list request each push once, so the list result is the third
        // push.
        w = Pushed(form, Push, 3);
        // With H1 excluded, the lightship drops to the pipe's 10 kg, the excluded filter lists
        // that one element, and rev 7 is echoed back.
        Assert.Equal((10.0, 1, 1, 7), (w.GetProperty("lightship").GetProperty("kg").GetDouble(), w.GetProperty("excludedTotal").GetInt32(),
            w.GetProperty("list").GetProperty("total").GetInt32(), w.GetProperty("rev").GetInt32()));

        // Each export kind is paired with its file and a piece of text its output must contain.
        foreach (var (what, file, text) in new[] { ("report", "w.html", "<html"), ("summary", "s.csv", "Piping"), ("items", "i.csv", "H1") })
        {
            Until(form.ExportWeightsAsync(what, Path.Combine(_dir, file)));
            Assert.Contains(text, File.ReadAllText(Path.Combine(_dir, file)));
        }
    });
}
