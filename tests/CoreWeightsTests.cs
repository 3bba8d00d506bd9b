/*
 * Checks the weights pipeline end to end. Elements with property pairs go through WeightExtractor,
 * a weights document is round-tripped through JSON, and WeightCalculator sums groups, the
 * lightship and a loading condition and rates CG offsets as lights. Other tests pin unit parsing
 * for each weight basis, the refusal of a newer file version and the offset bands of a single
 * check.
 */
using Workbench.Core.Review;
using Workbench.Core.Weights;
using Xunit;

namespace Workbench.Tests;

public class CoreWeightsTests
{
    /// <summary>
    /// Builds an element from key/value pairs, and a repeated key keeps its last value. Its second
    /// id is "g" plus the label, so with model "M" the overrides M|g4 and M|g3 reach Bracket and
    /// Spool.
    /// </summary>
    static DiffElement El(int label, string name, params string[] kv)
    {
        var values = new Dictionary<string, string>();
        for (int i = 0; i < kv.Length; i += 2) values[kv[i]] = kv[i + 1];
        return new DiffElement(label, "g" + label, name, "", values);
    }

    static WeightsDocument Doc() => new()
    {
        Groups = { new WeightGroupDef("Hull", 10), new WeightGroupDef("Piping"), new WeightGroupDef("Empty") },
        Rules = { new GroupRule("Piping", "system", RuleOp.Contains, "PIPE"), new GroupRule("Hull", "SWBS", RuleOp.StartsWith, "1") },
        Overrides = { new ItemOverride("M|g4", Excluded: true), new ItemOverride("M|g3", Lcg: 3) },
        LightshipTarget = new WeightTarget(Kg: 3800, Lcg: 7.25),
        Deadweight = { new DeadweightItem("Fuel", "Tank", 1000, 20, 0, 0.5), new DeadweightItem("Water", "Tank", 200, 0, 0, 0) },
        Conditions = { new LoadCondition("Arrival", true, new[] { new LoadEntry("fuel", 50), new LoadEntry("Water", 120), new LoadEntry("Ghost", 100) }, new WeightTarget(Lcg: 8)) },
    };

    [Fact]
    public void RulesGroupsConditionAndLights()
    {
        var items = WeightExtractor.Extract("M", new[]
        {
            El(1, "Plate", "Weight", "2 t", "CG Point", "x=10000, y=0, z=1000", "SWBS", "100"),
            El(2, "Frame", "Weight", "1000", "LCG", "4000", "TCG", "0", "VCG", "4000", "SWBS", "110"),
            El(3, "Spool", "Dry Weight", "500 kg", "CG Point", "x=2000, y=1000, z=0", "System", "Bilge pipe"),
            El(4, "Bracket", "Weight", "10 furlongs"),     // a weight column that does not parse: kept, weightless
            El(5, "Label", "Colour", "red"),              // nothing to weigh: dropped
        });
        Assert.Equal(new[] { "Plate", "Frame", "Spool", "Bracket" }, items.Select(i => i.Name));
        Assert.Null(items[3].Kg);
        Assert.True(items[1].UnitAssumed);

        // Parsing the JSON that ToJson writes makes the summary depend on the round trip, not only
        // on the objects built in Doc.
        var doc = WeightsDocument.Parse(Doc().ToJson());
        var s = WeightCalculator.Summarize(items, doc);
        Assert.Equal((1, 1), (s.Excluded, s.Edited));
        Assert.Equal(new[] { "Hull", "Piping", "Empty" }, s.Groups.Select(g => g.Name));   // no Unassigned row once it is empty

        var hull = s.Groups[0];
        // Plate (SWBS 100, 2 t at x 10 m, z 1 m) and Frame (SWBS 110, 1000 kg at LCG 4, VCG 4)
        // both match the Hull rule. That gives 3000 kg, a 10% margin of 300, LCG (20000+4000)/3000
        // = 8 and VCG (2000+4000)/3000 = 2.
        Assert.Equal((2, 3000.0, 300.0, 3300.0), (hull.Items, hull.Kg, hull.MarginKg, hull.TotalKg));
        Assert.Equal(8, hull.Cg!.Value.L, 9);
        Assert.Equal(2, hull.Cg!.Value.V, 9);
        Assert.Equal(new CgPoint(3, 1, 0), s.Groups[1].Cg);                                 // edited L, kept T and V
        Assert.Null(s.Groups[2].Cg);

        // The lightship CG weighs each group by its total, margin included.
        Assert.Equal(3800, s.Lightship.TotalKg, 9);
        // Hull's 3300 kg at LCG 8 plus the 500 kg spool at its edited LCG 3 gives 26400 + 1500 =
        // 27900, divided by 3800.
        Assert.Equal(27900.0 / 3800, s.Lightship.Cg!.Value.L, 9);
        // The weight meets its target exactly. The LCG of about 7.342 is 0.092 off 7.25, which
        // falls between the amber and red offsets of CgOffsetsGiveTheirLight.
        Assert.Equal(new[] { Light.Green, Light.Amber }, s.LightshipChecks.Select(c => c.Status).ToArray());

        var c = WeightCalculator.Condition(doc.Conditions[0], s, doc.Deadweight);
        // The "fuel" entry matches Fuel despite case, and 50 of 1000 kg gives 500. Water at 120
        // still gives only its 200 kg. Ghost matches no item and adds no row.
        Assert.Equal(new[] { ("Lightship", 3800.0), ("Fuel", 500.0), ("Water", 200.0) }, c.Rows.Select(r => (r.Name, r.Kg)));
        Assert.Equal(4500, c.TotalKg, 9);
        // The lightship's 27900, plus 500 kg at LCG 20 (10000) and water at 0, over 4500 kg gives
        // about 8.42 against the target 8, hence Red.
        Assert.Equal(37900.0 / 4500, c.Cg!.Value.L, 9);
        Assert.Equal(Light.Red, WeightCalculator.Worst(c.Checks));
    }

    [Theory]
    [InlineData(WeightBasis.Dry, "Dry Weight", "2,5 t", 2500, 1.0)]
    [InlineData(WeightBasis.Dry, "Dry Weight", "10 lb", 4.5359237, 25.4)]   // pounds put the CG in inches
    [InlineData(WeightBasis.Dry, "Water Weight", "30", 100, 1.0)]
    [InlineData(WeightBasis.Wet, "Water Weight", "30", 130, 1.0)]           // wet = dry + water
    public void ExtractReadsUnitsPerBasis(WeightBasis basis, string key, string value, double kg, double lcg)
    {
        var item = Assert.Single(WeightExtractor.Extract("M", new[] { El(1, "X", "Dry Weight", "100", "CG Point", "x=1000, y=0, z=0", key, value) }, basis));
        Assert.Equal(kg, item.Kg!.Value, 9);
        Assert.Equal(lcg, item.Cg!.Value.L, 9);
    }

    [Fact]
    public void NewerWeightsFileIsRefused()
        => Assert.Contains("version 2", Assert.Throws<InvalidDataException>(() => WeightsDocument.Parse("{\"version\":2}")).Message);

    [Theory]
    [InlineData(0.07, Light.Green)]
    [InlineData(0.09, Light.Amber)]
    [InlineData(0.11, Light.Red)]
    public void CgOffsetsGiveTheirLight(double off, Light light)
        => Assert.Equal(light, Assert.Single(WeightCalculator.Check(new WeightTarget(Vcg: 1), 0, new CgPoint(0, 0, 1 + off))).Status);
}
