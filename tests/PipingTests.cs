/*
 * Tests that write a small piping model as an IFC file, read it back into a pipe network, and then
 * run that network through spool grouping, auto-spooling, isometric drawing, PCF export and
 * import, and production reports. The constructor makes a fresh temporary directory for each test
 * and Dispose deletes it with everything in it. Most tests start from Network(), which writes
 * Model, reads it, builds the network and fails on any build issue. The last group checks the
 * smaller rules these jobs rest on: axis measurement, the ship grid, unit parsing, part
 * classification and PCF import.
 */
using System.Globalization;
using Workbench.Drawing;
using Workbench.Drawing.Sheets;
using Workbench.Piping.Building;
using Workbench.Piping.Isometric;
using Workbench.Piping.Model;
using Workbench.Piping.Pcf;
using Workbench.Piping.PcfImport;
using Workbench.Piping.Production;
using Workbench.Piping.Reading;
using Workbench.Piping.Spools;
using Xunit;

namespace Workbench.Tests;

/// <summary>
/// A short piping model, written as IFC by the test, taken through the piping jobs. Spool S1: pipe
/// P1 along X, elbow E1, pipe P2 along Y, weld-neck flange F1, and branch B1 tapped into P1. Spool
/// S2: flange F2 (named by F1) and tee T1. P3 (off the tee's branch) and P4 (off its run) have no spool.
/// </summary>
public sealed class PipingTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" form gives each test instance its own folder name, so tests that write files
    /// of the same name never share a directory.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "piping-" + Guid.NewGuid().ToString("N"));
    public PipingTests() => Directory.CreateDirectory(_dir);
    /// <summary>
    /// The recursive delete also removes every IFC and PCF file the test wrote inside the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Invariant culture keeps the decimal point a dot on any machine, so 1070.7 is written as
    /// "1070.7" and never as "1070,7".
    /// </summary>
    static string N(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Yields three pairs named after the prefix; for example "Start Point" with V(1000, 0) gives
    /// ("Start Point X", "1000"), ("Start Point Y", "0") and ("Start Point Z", "0").
    /// </summary>
    static IEnumerable<(string, string)> Xyz(string prefix, Vec3 p) =>
        [($"{prefix} X", N(p.X)), ($"{prefix} Y", N(p.Y)), ($"{prefix} Z", N(p.Z))];

    /// <summary>
    /// Builds the property list of one IFC element from a few arguments, so each part of Model fits
    /// on a line. Extra properties in more are added after the generated ones.
    /// </summary>
    internal static IfcElementSpec Part(string name, string stock, string? spool, Vec3[] ends, string od = "60.3 mm", double kg = 5,
        params (string, string)[] more)
    {
        // Length always measures ends[0] to ends[1]; for tee T1 that is its 200 mm run from
        // (1100,1140) to (1100,1340), and the branch end plays no part. Every part gets the same
        // SWBS value, and the auto-spooler test expects its last segment, "Ballast", in the names
        // it proposes.
        var props = new List<(string, string)> { ("Part Name", name), ("Stock Name", stock), ("SWBS", "Ship / Ballast"),
            ("OD", od), ("Dry Weight", N(kg) + " kg"), ("Length", N(ends[0].DistanceTo(ends[1])) + " mm") };
        if (spool != null) props.Add(("Spool Name", spool));
        // Three ends, as on the tee, are written as End 1 to End 3 Point; two ends are written as
        // Start Point and End Point.
        if (ends.Length == 3)
            for (int i = 0; i < 3; i++) props.AddRange(Xyz($"End {i + 1} Point", ends[i]));
        else props.AddRange(Xyz("Start Point", ends[0]).Concat(Xyz("End Point", ends[1])));
        // Each end gets a nominal size chosen from the OD text: "33.7 mm" gives 25 mm and anything
        // else gives 50 mm, so B1 reads as DN25 and the rest as DN50.
        for (int i = 1; i <= ends.Length; i++) props.Add(($"End {i} Nominal Size", od.StartsWith("33") ? "25 mm" : "50 mm"));
        props.AddRange(more);
        return new IfcElementSpec(name, [], props);
    }

    /// <summary>
    /// Z defaults to 0, so most of the model lies in one plane.
    /// </summary>
    internal static Vec3 V(double x, double y, double z = 0) => new(x, y, z);

    /// <summary>
    /// Coordinates are in millimetres. F1 and F2 meet at (1100,1120) and name each other through
    /// their "Conn. 1 Name" properties, which the first test expects to come back as a Named
    /// connection. B1 starts 30 mm above P1's axis at x=500, and the elbow's ends (1000,0) and
    /// (1100,100) put its corner at (1100,0).
    /// </summary>
    internal static readonly IfcElementSpec[] Model =
    [
        Part("P1", "PIPE 60.3x3.9", "S1", [V(0, 0), V(1000, 0)]),
        Part("E1", "ELBOW 90 LR DN50", "S1", [V(1000, 0), V(1100, 100)], kg: 1,
            more: [("Radius", "100 mm"), ("Angle", "90"), ("CG Point", "x=1070.7 mm | y=29.3 mm | z=0 mm")]),
        Part("P2", "PIPE 60.3x3.9", "S1", [V(1100, 100), V(1100, 1100)]),
        Part("F1", "FLANGE WELD NECK DN50", "S1", [V(1100, 1100), V(1100, 1120)], kg: 2,
            more: [("End 2 End Treatment", "FLG"), ("End 2 - Conn. 1 Name", "F2")]),
        Part("B1", "PIPE 33.7x3.2", "S1", [V(500, 0, 30), V(500, 0, 300)], "33.7 mm", 1),
        Part("F2", "FLANGE WELD NECK DN50", "S2", [V(1100, 1120), V(1100, 1140)], kg: 2,
            more: [("End 1 End Treatment", "FLG"), ("End 1 - Conn. 1 Name", "F1")]),
        Part("T1", "TEE EQUAL DN50", "S2", [V(1100, 1140), V(1100, 1340), V(1200, 1240)], kg: 3),
        Part("P3", "PIPE 60.3x3.9", null, [V(1200, 1240), V(1700, 1240)]),
        Part("P4", "PIPE 60.3x3.9", null, [V(1100, 1340), V(1100, 2340)]),
    ];

    /// <summary>
    /// Failing on any build issue here means every test that uses this helper works on a network
    /// the builder accepted without complaint.
    /// </summary>
    PipeNetwork Network()
    {
        var path = Path.Combine(_dir, "model.ifc");
        PcfIfcWriter.Write(path, "model", Model);
        var build = PipeNetworkBuilder.Build(IfcPipeReader.Read(path));
        Assert.Empty(build.Issues);
        return build.Network;
    }

    /// <summary>
    /// Formats a connection as "A:portA-B:portB", for example "E1:1-P1:2". Callers sort these
    /// strings so the comparison does not depend on the builder's order.
    /// </summary>
    static string Join(PipeConnection c) => $"{c.A}:{c.PortA}-{c.B}:{c.PortB}";

    [Fact]
    public void IfcModelBuildsItsNetworkAndSpools()
    {
        var net = Network();
        // B1 appears in none of the seven connections; it reaches P1 through the tap checked
        // below.
        Assert.Equal(new[] { "E1:1-P1:2", "E1:2-P2:1", "F1:1-P2:2", "F1:2-F2:1", "F2:2-T1:1", "P3:1-T1:3", "P4:1-T1:2" },
            net.Connections.Select(Join).OrderBy(s => s, StringComparer.Ordinal));
        Assert.Equal(ConnectionSource.Named, net.Connections.Single(c => c.A == "F1" && c.B == "F2").Source);
        Assert.Equal(PipeKind.Elbow, net.Find("E1")!.Kind);
        Assert.Equal(PipeKind.Tee, net.Find("T1")!.Kind);
        // The weight comes from the "Dry Weight" text "5 kg".
        Assert.Equal(5, net.Find("P1")!.WeightKg);
        // The branch ends on P1's wall, so it is a tap on P1's axis.
        var tap = Assert.Single(net.Taps);
        // The tap point is B1's start dropped onto P1's axis, (500,0,0), and DistanceMm is B1's 30
        // mm offset from that axis.
        Assert.Equal(("B1", 1, "P1", V(500, 0, 0), 30.0), (tap.Branch, tap.BranchPort, tap.Host, tap.Point, tap.DistanceMm));

        var set = SpoolBuilder.Group(net);
        Assert.Equal(new[] { "S1", "S2" }, set.Spools.Select(s => s.Name));
        Assert.Equal(new[] { "B1", "E1", "F1", "P1", "P2" }, set.Find("S1")!.Parts.Select(p => p.Id).OrderBy(x => x, StringComparer.Ordinal));
        Assert.Equal(new[] { "S2" }, set.Find("S1")!.Neighbours);
        Assert.Equal(new[] { "P3", "P4" }, set.Unassigned!.Parts.Select(p => p.Id));
        // 14 kg is the sum of S1's parts: P1 5 + E1 1 + P2 5 + F1 2 + B1 1.
        Assert.Equal(14, set.Find("S1")!.WeightKg);
    }

    [Fact]
    public void AutoSpoolerNamesTheUnassignedAndKeepsTheOperatorsMoves()
    {
        var net = Network();
        var set = SpoolBuilder.Group(net);
        // Without edits, P3 and P4 are proposed as two spools, and nothing is left unspooled.
        var proposal = AutoSpooler.Propose(net, set);
        // One line (the last part of the system path), serials in order of position.
        Assert.Equal(new[] { "Ballast.001:P4", "Ballast.002:P3" }, proposal.Proposed.Select(s => s.Name + ":" + string.Join(",", s.Parts.Select(p => p.Id))));
        Assert.All(proposal.Proposed, s => Assert.True(s.Proposed));
        Assert.Empty(proposal.Left);

        // A move onto a proposed name joins that region; a move onto an existing spool is refused.
        var edits = SpoolEdits.FromJson(SpoolEdits.Empty.With(["P3"], "Ballast.001").With(["P4"], "S1").ToJson());
        // Saved state of another shape loses the moves, not the load.
        Assert.True(SpoolEdits.FromJson("[1]").IsEmpty);
        // With the edits, P4's move to S1 is refused and P3 joins Ballast.001, so a single edited
        // spool holds both parts.
        var moved = AutoSpooler.Propose(net, set, edits: edits);
        var s = Assert.Single(moved.Proposed);
        Assert.Equal(("Ballast.001", true), (s.Name, s.Edited));
        Assert.Equal(new[] { "P3", "P4" }, s.Parts.Select(p => p.Id));

        // Apply is given the original set with no edits, so it adopts the first proposal. After
        // that every part has a spool, Unassigned is null, and S2 borders both new spools through
        // T1 as well as S1.
        var applied = AutoSpooler.Apply(net, set);
        Assert.Equal(new[] { "Ballast.001", "Ballast.002", "S1", "S2" }, applied.Spools.Select(x => x.Name));
        Assert.Null(applied.Unassigned);
        Assert.Equal(new[] { "Ballast.001", "Ballast.002", "S1" }, applied.Find("S2")!.Neighbours);
    }

    [Fact]
    public void SpoolIsDrawnWithPipesWeldsAndDimensions()
    {
        // Drawing runs in a fixed order: skeleton, layout, flange gaps, drawing, sheet content.
        // Each step takes the output of the ones before it.
        var net = Network();
        var spool = SpoolBuilder.Group(net).Find("S1")!;
        var sk = IsoSkeleton.Build(net, spool);
        // The same factors dictionary goes to both Place and Draw, so anything Place records in it
        // reaches Draw.
        var factors = new Dictionary<string, double>();
        var children = IsoLayout.Place(sk, IsoView.North, IsoMode.Schematic, 300, factors);
        // Only parts that have a flange gap get an entry; Gap is called once to filter and once
        // more for the value.
        var gaps = spool.Parts.Where(p => IsoFlange.Gap(net, p) is not null).ToDictionary(p => p.Id, p => IsoFlange.Gap(net, p)!.Value);
        var iso = IsoDrawer.Draw(spool, sk, IsoView.North, IsoMode.Schematic, new IsoOptions(), children, factors, gaps);
        var content = IsoSheetContent.Build(spool, iso, new SheetProject());
        // Each run's path goes from its A node to its B node, the branch run cut at the tap included.
        Assert.All(sk.Runs, r => Assert.Equal((r.A.Position, r.B.Position), (r.Path[0], r.Path[^1])));

        // The elbow's corner, the tap on P1 and the free ends; P1's run is cut at the tap.
        Assert.Contains(iso.Nodes, n => n.Kind == IsoNodeKind.Elbow && n.Position.DistanceTo(V(1100, 0)) < 1e-9);
        Assert.Contains(iso.Nodes, n => n.Kind == IsoNodeKind.Tap && n.Position == V(500, 0));
        // Run lengths: P1 cut at the tap gives 500 (0 to 500) and 600 (500 to the elbow corner at
        // 1100). The riser from the corner (1100,0) to F1's far end (1100,1120) gives 1120, and B1
        // from the tap to z=300 gives 300. Ordinal sorting puts "1120" first.
        Assert.Equal(new[] { "1120", "300", "500", "600" }, iso.Runs.Select(r => Math.Round(r.Length).ToString(CultureInfo.InvariantCulture)).OrderBy(x => x, StringComparer.Ordinal));
        Assert.True(iso.Sheet.Entities.OfType<IsoLine>().Count(l => l.Layer == IsoDrawer.LayerPipe) >= 4);
        Assert.Single(iso.Sheet.Entities.OfType<IsoBezier>(), b => b.Layer == IsoDrawer.LayerElbow);
        Assert.Contains(iso.Sheet.Entities, e => e.Layer == IsoDrawer.LayerFlange);
        // Butt welds at E1 (twice) and F1, the tap, and the site weld where F1 meets spool S2.
        Assert.Equal(5, iso.Welds.Count);
        Assert.Single(iso.Welds, w => w.Site);
        Assert.Equal(iso.Welds.Count, content.WeldOrder.Count);
        // Welds must already be listed in order of PathMm; sorting them must not change their
        // order.
        Assert.Equal(iso.Welds.OrderBy(w => w.PathMm).Select(w => w.P), iso.Welds.Select(w => w.P));
        Assert.Equal(new[] { "1120", "300", "500", "600" }, content.Dimensions.Where(d => d.Id!.StartsWith("run:")).Select(d => d.Text).OrderBy(x => x, StringComparer.Ordinal));
        Assert.Equal("S1", content.Fields["spool"]);
        // The size field joins the spool's two nominal sizes, 50 from the main pipes and 25 from
        // B1.
        Assert.Equal("DN50 / DN25", content.Fields["size"]);
        Assert.Contains(content.Bom, r => r.ToString().Contains("PIPE 60.3x3.9"));
    }

    [Fact]
    public void SkeletonCutsAPipeAtEachTapAndEndsRunsAtADroppedTee()
    {
        var path = Path.Combine(_dir, "taps.ifc");
        // The spread copies Model and adds B2, a second branch tapped into P1 at x=250.
        PcfIfcWriter.Write(path, "taps", [.. Model, Part("B2", "PIPE 33.7x3.2", "S1", [V(250, 0, 30), V(250, 0, 300)], "33.7 mm", 1)]);
        var net = PipeNetworkBuilder.Build(IfcPipeReader.Read(path)).Network;
        var sk = IsoSkeleton.Build(net, SpoolBuilder.Group(net).Find("S1")!);
        // Both taps become skeleton nodes, so P1's run is cut at x=250 and at x=500.
        Assert.Equal(new[] { V(250, 0), V(500, 0) }, sk.Nodes.Where(n => n.Kind == IsoNodeKind.Tap).Select(n => n.Position).OrderBy(p => p.X));

        // A tee with no branch port is left out; the pipes joined to it end there.
        PipeComponent Part2(string id, PipeKind kind, Vec3 a, Vec3 b) => new(id, kind, "X") { Ports = [new(1, a, "", null, "", null!), new(2, b, "", null, "", null!)] };
        PipeComponent[] parts = [Part2("P1", PipeKind.Pipe, V(0, 0), V(1000, 0)), Part2("T", PipeKind.Tee, V(1000, 0), V(1100, 0)), Part2("P2", PipeKind.Pipe, V(1100, 0), V(2000, 0))];
        var joined = new PipeNetwork(parts, [new("P1", 2, "T", 1, ConnectionSource.Geometric, 0), new("T", 2, "P2", 1, ConnectionSource.Geometric, 0)], [], []);
        // Leaving out the tee leaves two runs, P1 and P2, each ending where the tee was.
        Assert.Equal(2, IsoSkeleton.Build(joined, new SpoolSummary("S", parts)).Runs.Count);
    }

    /// <summary>
    /// Builds S1's PCF with the Isogen options, saves it under the name FileName gives for "S1",
    /// and returns both the path and the document.
    /// </summary>
    string SpoolPcf(PipeNetwork net, out PcfDocument doc)
    {
        doc = PcfBuilder.Build(net, SpoolBuilder.Group(net).Find("S1")!, PcfOptions.ForIsogen());
        var path = Path.Combine(_dir, PcfBuilder.FileName("S1"));
        PcfBuilder.Save(path, doc, PcfOptions.ForIsogen());
        return path;
    }

    [Fact]
    public void SpoolPcfPassesTheValidatorAndHoldsItsComponents()
    {
        var path = SpoolPcf(Network(), out var doc);
        Assert.DoesNotContain(PcfValidator.Validate(doc), i => i.Severity == PcfSeverity.Error);
        // The saved file must parse back to exactly the text of the document that was built.
        Assert.Equal(doc.ToText(), PcfDocument.Parse(File.ReadAllText(path)).ToText());
        Assert.Equal("S1", doc.PipelineReference);
        var kinds = doc.Components.GroupBy(r => r.Keyword).ToDictionary(g => g.Key, g => g.Count());
        // The three PIPE records are P1, P2 and B1; the TEE-STUB stands for B1's tap on P1.
        Assert.Equal((3, 1, 1, 1, 1), (kinds["PIPE"], kinds["ELBOW"], kinds["FLANGE"], kinds["TEE-STUB"], kinds["END-CONNECTION-PIPELINE"]));
        // One weld at each of the three butt joints; the joint to S2 is flanged, so none there.
        Assert.Equal(3, kinds["WELD"]);
        var elbow = doc.Components.Single(r => r.Keyword == "ELBOW");
        // The angle text is 9000 for 90 degrees, the same scale as the 1000 written for the
        // 10-degree difference in the Spoolify test below.
        Assert.Equal(("9000", "ELBW", V(1100, 0)), (elbow.Get("ANGLE"), elbow.Get("SKEY"), elbow.CentrePoint!.Value.Point));
        // Only P1, the host of the tap, carries a TAP-CONNECTION line.
        Assert.Single(doc.Components, r => r.Keyword == "PIPE" && r.Lines.Any(l => l.Keyword == "TAP-CONNECTION"));
    }

    [Fact]
    public void ElbowOutsideIsogenKeepsItsOwnPathAngle()
    {
        var elbow = new PipeComponent("E", PipeKind.Elbow, "ELBOW 90 LR DN50")
        {
            Ports = [new(1, V(0, 0), "", 50, "", null!), new(2, V(100, 100), "", 50, "", null!)], AngleDeg = 90,
            Properties = new Dictionary<string, string> { ["End 1 Cutback"] = "5", ["End 2 Cutback"] = "5" },
        };
        // One elbow with no connections is enough here, because the angle comes from the elbow's
        // own ports and cutbacks.
        var doc = PcfBuilder.Build(new PipeNetwork([elbow], [], [], []), new SpoolSummary("S", [elbow]), PcfOptions.ForSpoolify());
        var record = doc.Components.Single(r => r.Keyword == "ELBOW");
        // The net turn is 80 after the cutbacks; the difference is written as the angle.
        Assert.Equal(("90", "1000"), (record.Get("PATHANGLE"), record.Get("ANGLE")));
    }

    [Fact]
    public void PcfConvertsToIfcThatReadsBackIntoTheSameParts()
    {
        var net = Network();
        var pcf = SpoolPcf(net, out _);
        // Converts the PCF file written above into IFC next to it.
        var result = PcfToIfc.Convert(pcf);
        Assert.Equal(5, result.Parts);
        // The three welds and the one tee stub have no body of their own, so they are counted as
        // skipped rather than made into parts.
        Assert.Equal((3, 1), (result.Skipped["WELDS"], result.Skipped["TEE-STUBS"]));
        Assert.StartsWith("5 part(s), ", result.Summary);
        // The application name must appear in the first five lines of the IFC file, which are
        // joined here into one string.
        Assert.Contains(PcfToIfc.ApplicationName, File.ReadLines(result.IfcPath).Take(5).Aggregate((a, b) => a + b));
        // A second run writes over its own answer rather than beside it.
        Assert.Equal(result.IfcPath, PcfToIfc.FreeIfcPath(pcf));

        var back = PipeNetworkBuilder.Build(IfcPipeReader.Read(result.IfcPath)).Network;
        Assert.Equal(5, back.Components.Count);
        foreach (var id in new[] { "P1", "E1", "P2", "F1", "B1" })
        {
            var was = net.Find(id)!;
            // Parts are matched by port positions within 0.01 mm, not by id.
            var now = back.Components.Single(c => c.Ports.Count == was.Ports.Count
                && c.Ports.Zip(was.Ports, (a, b) => a.Point.DistanceTo(b.Point)).All(d => d < 0.01));
            Assert.Equal((was.Kind, was.StockName, was.WeightKg, "S1"), (now.Kind, now.StockName, now.WeightKg, now.SpoolName));
            // End codes and nominal sizes must survive the round trip, end by end.
            Assert.Equal(was.Ports.Select(p => (PcfBuilder.EndCode(p), p.NominalMm)), now.Ports.Select(p => (PcfBuilder.EndCode(p), p.NominalMm)));
            Assert.Equal(was.OuterDiameterMm, now.OuterDiameterMm);
        }
        // The parts join again as they did, tap included.
        Assert.Equal(3, back.Connections.Count);
        Assert.Single(back.Taps);
        // Compared to six decimal places, because the angle is rebuilt from geometry.
        Assert.Equal(90, back.Components.Single(c => c.Kind == PipeKind.Elbow).AngleDeg!.Value, 6);
    }

    [Fact]
    public void ProductionReportCutsAndNestsTheKnownPipes()
    {
        var net = Network();
        var set = SpoolBuilder.Group(net);
        var data = ProductionReport.Build(net, set.Spools);
        // B1's cut length is 270, from z=30 to z=300; P1 and P2 are each 1000.
        Assert.Equal(new[] { "S1:B1:270", "S1:P1:1000", "S1:P2:1000" }, data.CutPipes.Select(p => $"{p.Spool}:{p.Part}:{p.LengthMm}"));
        var s1 = data.Spools.Single(s => s.Name == "S1");
        // Three butt welds and the branch weld in the shop; the flanged joint to S2 is no weld.
        Assert.Equal((4, 0, 1), (s1.ShopWelds, s1.FieldWelds, s1.OtherJoints));
        // Pipe surface is π × OD × length: P1 and P2 give 2000 mm at 60.3 and B1 gives 270 mm at
        // 33.7. The m² result is multiplied by 1e6 to compare in mm².
        Assert.Equal(Math.PI * 60.3 * 2000 + Math.PI * 33.7 * 270, SurfaceArea.OfPartsM2(set.Find("S1")!.Parts.Where(p => p.Kind == PipeKind.Pipe)) * 1e6, 3);
        Assert.Contains("P1,PIPE 60.3x3.9,Pipe,60.3,,1000,0,5", ProductionReport.CutListCsv(data));

        // For 60.3 pipe, two 1000 mm cuts plus one 3 mm kerf use 2003 of a 3000 bar and leave 997.
        // For 33.7 pipe, 270 leaves 2730.
        var plan = new StockOptions([3000, 6000], KerfMm: 3).Plan(data);
        // Each stock gets the shortest bar that holds its cuts, kerf between cuts included.
        Assert.Equal(new[] { "PIPE 33.7x3.2:3000:270:2730", "PIPE 60.3x3.9:3000:2003:997" },
            plan.Bars.Select(b => $"{b.StockName}:{b.StockMm}:{b.UsedMm}:{b.OffcutMm}"));
        // PipeMm counts only the cut pipe, so it is 2000 where UsedMm above includes the kerf.
        Assert.Equal(new[] { "PIPE 33.7x3.2:1:3000:270:2730", "PIPE 60.3x3.9:1:3000:2000:997" },
            plan.Totals.Select(t => $"{t.StockName}:{t.Bars}:{t.BoughtMm}:{t.PipeMm}:{t.OffcutMm}"));
        // With 800 mm bars, P1 and P2 (1000 each) cannot be cut from one bar, while B1 (270) fits.
        Assert.Equal(new[] { "P1", "P2" }, StockNesting.Plan(data.CutPipes, 800).TooLong.Select(p => p.Part));
        // Passing stock options adds the cutting plan section to the HTML report.
        Assert.Contains("Cutting plan", ProductionReport.Html("t", data, stock: new StockOptions([6000])));
    }

    // ---- the rules the jobs rest on ----

    static PipeComponent Pipe(PipeKind kind, params Vec3[] at) => new("X", kind, "PIPE")
    {
        OuterDiameterMm = 60, Ports = at.Take(2).Select((p, i) => new PipePort(i + 1, p, "", null, "", null!)).ToList(),
        BendNodes = at.Skip(2).Select(p => new BendNode(p, 90, 100)).ToList(),
    };

    [Fact]
    public void AxisOfStraightAndBentPipeIsMeasured()
    {
        // A straight pipe's axis is what taps, cut length, surface and spool length read.
        var pipe = Pipe(PipeKind.Pipe, V(0, 0), V(1000, 0));
        // A straight pipe's axis is a single segment from port to port.
        Assert.Equal(new[] { (V(0, 0), V(1000, 0)) }, pipe.AxisSegments());
        // The axis goes through the bend node: (0,0) to (500,0) is 500, and (500,0) to (500,500)
        // is another 500, so the total is 1000 even though the ports are only about 707 apart.
        var bent = Pipe(PipeKind.BentPipe, V(0, 0), V(500, 500), V(500, 0));
        Assert.Equal(1000, bent.AxisSegments().Sum(s => s.Point.DistanceTo(s.Next)));
        Assert.Empty(Pipe(PipeKind.Flange, V(0, 0), V(0, 20)).AxisSegments());
        var spool = new SpoolSummary("S", [pipe, bent]);
        // The straight and bent pipes each measure 1000, so the total is 2000 and the longest is
        // 1000.
        Assert.Equal((2000, 1000), (spool.PipeLengthMm, spool.LongestPipeMm));
        Assert.Equal(Math.PI * 60 * 1000, SurfaceArea.OfPartMm2(pipe), 6);
    }

    [Fact]
    public void FrameExtentsGiveTheShipGrid()
    {
        // The extent is the least and greatest X of the points in the IFC text, here -57.02 and
        // 1800; the Y value -11.5 plays no part.
        Assert.Equal((-57.02, 1800.0), FrameScanner.ExtentOfText("#3=IFCCARTESIANPOINT((-57.02,-11.5,0.));\n#4=IFCCARTESIANPOINT((1800.,0.,0.));"));
        Assert.Equal(12, ShipGrid.FrameNumberOf("deck_FR12.ifc"));
        // The farthest crossing of each frame against its number: 600 mm a frame.
        var grid = ShipGrid.FromFrames([new(3, 0, 1800), new(4, 0, 2400), new(5, -3000, 0)]);
        Assert.Equal(new[] { "FR2 +100", "CL 0 PS", "BL 0 AB" }, grid.Describe(V(1300, 0)));
        Assert.False(ShipGrid.FromFrames([new(3, 0, 1800), new(4, 0, 2400)]).HasFrames);
        // Reference planes from a semicolon list with decimal commas, as regional spreadsheets write them.
        Assert.Equal(new[] { ("FR10", 6000.5), ("FR11", 6600.0) }, ShipReferences.ParsePlanes("Name;Position\nFR11;6600\nFR10;6000,5\n").Select(p => (p.Name, p.Position)));
    }

    /// <summary>
    /// 8 inches × 25.4 = 203.2; 2.5 ft = 30 in = 762; "1,5 m" reads its comma as a decimal point;
    /// units are read case-insensitively. "1e999" overflows the double range and "none" has no
    /// number, so both give null. The -1 on each side stands for null.
    /// </summary>
    [Theory]
    [InlineData("8\"", 203.2)]
    [InlineData("2.5in", 63.5)]
    [InlineData("1,5 m", 1500.0)]
    [InlineData("30 MM", 30.0)]
    [InlineData("2.5ft", 762.0)]
    [InlineData("1e999", null)]
    [InlineData("none", null)]
    public void LengthsAreReadInTheirUnit(string text, double? mm) => Assert.Equal(mm ?? -1, ValueParser.Millimetres(text) ?? -1, 9);

    /// <summary>
    /// A bare "3" with no unit is read as 3 mm, while "1 m" gives 1000 and "2 in" gives 50.8.
    /// </summary>
    [Fact]
    public void PointOfThreeLengthsIsReadInMillimetres() => Assert.Equal(V(1000, 50.8, 3), ValueParser.Point("1 m", "2 in", "3"));

    [Theory]
    [InlineData("PIPE 2\" SCH40", null, PipeKind.Pipe)]
    [InlineData("SPIPE HOLDER", null, PipeKind.Unknown)]   // "PIPE" inside a word is not a pipe
    [InlineData("302-OSGW 90 DEG SHORT RADIUS", "Radius", PipeKind.Elbow)]
    [InlineData("FLANGED VALVE", null, PipeKind.Flange)]   // flange is checked before valve
    [InlineData("GATE VALVE", "Pipe End 1 Point", PipeKind.Valve)]
    [InlineData("PUMP", "Pipe End 1 Point", PipeKind.Equipment)]
    [InlineData("PIPE", "Bend 1 - Point X", PipeKind.BentPipe)]
    public void PartsAreClassifiedByWhatTheyHave(string stock, string? extra, PipeKind kind)
    {
        var bag = new PropertyBag(1, "g", null);
        bag.Add("Stock Name", stock);
        // Every case except the one with "Pipe End 1 Point" also gets Start and End Point
        // properties.
        if (extra != "Pipe End 1 Point") { bag.Add("Start Point X", "0"); bag.Add("End Point X", "1"); }
        if (extra != null) bag.Add(extra, "1");
        // The elbow's stock name never says ELBOW, so it is classified by having both Radius and
        // Angle.
        if (extra == "Radius") bag.Add("Angle", "90");
        Assert.Equal(kind, ComponentClassifier.Classify(bag));
    }

    [Fact]
    public void PcfImportReadsEndsAttributesAndLeavesOutWhatHasNoBody()
    {
        var doc = PcfDocument.Parse(string.Join("\n",
            "ISOGEN-FILES ISOCONFIG.FLS", "UNITS-BORE MM", "PIPELINE-REFERENCE L-1", "    PIPING-SPEC A1",
            "PIPE", "    END-POINT 0 0 0 50 BW", "    END-POINT 2000 0 0 50 BW", "    ITEM-DESCRIPTION PIPE DN50", "    WEIGHT 5",
            "FLANGE", "    END-POINT 2000 0 0 50 BW", "    END-POINT 2020 0 0 50 FL", "    COMPONENT-ATTRIBUTE1   BOMCOLUMN_Weight1_2500",
            "    COMPONENT-ATTRIBUTE2   BOMCOLUMN_Material_A_105",
            "OLET", "    CENTRE-POINT 500 0 30", "    BRANCH1-POINT 500 0 100 25",
            "SUPPORT", "    CO-ORDS 100 0 0", "SUPPORT", "    CO-ORDS 900 0 0", "WIDGET", "    END-POINT 1 1 1 50", ""));
        // Parts are named from the pipeline reference plus a running number: L-1-1, L-1-2 and so
        // on.
        var r = PcfImporter.Import(doc);
        Assert.Equal("L-1", r.Pipeline);
        // The pipe's WEIGHT line reads 5 and the pipe is 2000 mm long, yet its weight is 10. The
        // flange has no WEIGHT line, so its weight comes from its component attributes. The olet
        // has no weight at all.
        Assert.Equal(new (string, PipeKind, double?)[] { ("L-1-1", PipeKind.Pipe, 10), ("L-1-2", PipeKind.Flange, 2.5), ("L-1-3", PipeKind.Equipment, null) },
            r.Parts.Select(p => (p.Name, p.Kind, p.WeightKg)));
        // Supports have no body, so they are only counted; WIDGET is an unknown keyword and raises
        // one issue.
        Assert.Equal(2, r.Skipped["SUPPORTS"]);
        Assert.Single(r.Issues, i => i.Contains("WIDGET"));
        var flange = r.Parts[1];
        // "BOMCOLUMN_Material_A_105" gives the attribute Material the value "A_105", keeping the
        // underscore in the value. The FL end code reads as "FLANGED".
        Assert.Equal(("A1", "A_105", "FLANGED"), (flange.Spec, flange.Attributes["Material"], flange.EndTypes[1]));
        // The olet's two ends are its centre point and its branch point, and its branch bore comes
        // from the BRANCH1-POINT line.
        Assert.Equal(new[] { V(500, 0, 30), V(500, 0, 100) }, r.Parts[2].Ends);
        Assert.Equal(25, r.Parts[2].BranchBore);

        // The olet goes into the IFC from its tap to its branch end, and reads back as such.
        var ifc = Path.Combine(_dir, "olet.ifc");
        // Only the olet element goes into the IFC, so the network built from it holds a single
        // component.
        PcfIfcWriter.Write(ifc, "olet", PcfToIfc.Prepare(doc, "l1.pcf").Elements.Where(e => e.Name == "L-1-3").ToList());
        var olet = PipeNetworkBuilder.Build(IfcPipeReader.Read(ifc)).Network.Components.Single();
        Assert.Equal((PipeKind.Equipment, V(500, 0, 30), V(500, 0, 100)), (olet.Kind, olet.Ports[0].Point, olet.Ports[1].Point));
    }
}
