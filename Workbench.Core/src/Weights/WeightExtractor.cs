using System.Globalization;
using Workbench.Core.Review;

namespace Workbench.Core.Weights;

/// <summary>Unit the weighing report is written in, per basis. <see cref="Millimetre"/> is the IFC/Tekla
/// report's unit; <see cref="Inch"/> is the imperial sheets'.</summary>
public enum LengthUnit { Auto, Millimetre, Metre, Inch = 3, Foot }

/// <summary>
/// A weighing report's per-element <b>dry</b> weight (IFC) or <b>wet</b> weight (AutoCAD),
/// its CG, and the element's full property set. Record-style equality so a removed
/// item (its prior <i>values</i>) can be restored on a filter reset.
/// </summary>
public sealed record WeightItem(
    string Model, int Label, string GlobalId, string Name, string StockName,
    double? Kg, CgPoint? Cg, bool UnitAssumed,
    IReadOnlyDictionary<string, string> Values)
{
    /// <summary>The weighing report's key, <c>"{Model}:{Label}"</c>.</summary>
    public string Id => $"{Model}:{Label.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>The 1-based ordinal of this occurrence among the model's duplicate-<see cref="GlobalId"/>
    /// occurrences in <see cref="WeightExtractor.Extract"/>'s result; <c>0</c> otherwise.</summary>
    public int Ordinal { get; init; }

    /// <summary>
    /// <c>"{Model}|"</c> + (<see cref="GlobalId"/> · <c>#</c> + <see cref="Label"/> when
    /// empty) + (<c>~</c> + <see cref="Ordinal"/> when <see cref="Ordinal"/> &gt; 0).
    /// </summary>
    public string Key => Model + "|" + (string.IsNullOrEmpty(GlobalId) ? "#" + Label.ToString(CultureInfo.InvariantCulture) : Ordinal > 0 ? GlobalId + "~" + Ordinal.ToString(CultureInfo.InvariantCulture) : GlobalId);
}

/// <summary>Reads each element's weight and CG from the loaded reports.</summary>
public static class WeightExtractor
{
    /// <summary>
    /// Each element's weight and CG. A report with no recognised weight/CG columns yields nothing.
    /// <paramref name="cgUnit"/> is <b>the CG axes only</b> — the weight unit is
    /// detected per element; when the CG unit is <see cref="LengthUnit.Auto"/>, the CG axes take
    /// <see cref="LengthUnit.Inch"/> when the element's weight is in pounds, else
    /// <see cref="LengthUnit.Millimetre"/>. Detection is per element, so a model mixing metric and
    /// imperial columns normalises each element by its own columns.
    /// </summary>
    public static IReadOnlyList<WeightItem> Extract(string model, IEnumerable<DiffElement> elements, WeightBasis basis = WeightBasis.Dry, LengthUnit cgUnit = LengthUnit.Auto)
    {
        var items = new List<WeightItem>();
        var weightProps = WeightProperties(basis);
        foreach (var el in elements)
        {
            var v = el.Values;
            double? kg = null;
            var unitAssumed = false;
            var imperial = false;
            var weightFound = false;

            // Wet basis first tries to derive the total from its components: sum in the components'
            // own unit, convert once.
            if (basis == WeightBasis.Wet && TryCombinedWetWeight(v, out var combinedKg, out var combinedAssumed, out var combinedImperial))
            {
                kg = combinedKg;
                unitAssumed = combinedAssumed;
                imperial = combinedImperial;
                weightFound = true;
            }
            else
            {
            foreach (var prop in weightProps)
            {
                if (!v.TryGetValue(prop, out var raw) || string.IsNullOrWhiteSpace(raw)) continue;
                // A recognised column counts even when its value can't be parsed.
                weightFound = true;
                // The first value that parses wins; for example, with Dry basis a parseable "Dry
                // Weight" means "Weight" is never read.
                if (WeightUnits.TryParseMass(raw, out var val, out var assumed)) { kg = val; unitAssumed = assumed; imperial = raw.Contains("lb", StringComparison.OrdinalIgnoreCase); break; }
            }
            }
            // An explicit CG unit overrides detection; Auto follows this element's own weight
            // unit, so "120 lb" gives CG values in inches.
            var unit = cgUnit is not LengthUnit.Auto ? cgUnit : (imperial ? LengthUnit.Inch : LengthUnit.Millimetre);
            var cg = ReadCg(v, unit);
            // An element is kept if it has any weight column, even an unparseable one, or a CG; an
            // element with neither is dropped.
            if (weightFound || cg.HasValue) items.Add(new WeightItem(model, el.Label, el.GlobalId, el.Name, el.StockName, kg, cg, unitAssumed, v));
        }
        // Assign 1-based ordinals to this model's duplicate-GlobalId occurrences: a GlobalId repeated
        // across >1 items gets 1..n, in list order.
        var ordinalCounter = items
            .Where(i => !string.IsNullOrEmpty(i.GlobalId))
            .GroupBy(i => i.GlobalId)
            .Where(g => g.Count() > 1)
            .ToDictionary(g => g.Key, _ => 0);
        // Ordinals are assigned after the whole list is built, so a GlobalId that repeats gets
        // 1..n in report order; an id seen only once keeps Ordinal 0, which leaves its Key as
        // plain "{Model}|{GlobalId}".
        for (var k = 0; k < items.Count; k++)
        {
            var gid = items[k].GlobalId;
            // Empty GlobalIds never enter the counter, so those items keep Ordinal 0 and are keyed
            // by "#" plus their Label.
            if (gid is not null && ordinalCounter.TryGetValue(gid, out var n))
            {
                n += 1;
                ordinalCounter[gid] = n;
                // A record is immutable, so the slot is replaced by a copy; the other fields,
                // Values included, are carried over unchanged.
                items[k] = items[k] with { Ordinal = n };
            }
        }
        return items;
    }

    /// <summary>
    /// These are the keys HasWeightData looks for; "Water Weight", "TCG" and "VCG" are not among
    /// them.
    /// </summary>
    private static readonly string[] DataKeys = ["Dry Weight", "Wet Weight", "Weight", "CG Point", "LCG"];

    /// <summary>The weight properties read for <paramref name="basis"/>, in order:
    /// <b>Dry</b> — "Dry Weight", then "Weight"; <b>Wet</b> — "Wet Weight", then "Dry Weight",
    /// then "Weight".</summary>
    public static IReadOnlyList<string> WeightProperties(WeightBasis basis)
        => basis is WeightBasis.Wet ? ["Wet Weight", "Dry Weight", "Weight"] : ["Dry Weight", "Weight"];

    /// <summary>A wet weight as "Dry Weight" plus "Water Weight". Returns false when a valid
    /// "Wet Weight" is present (the caller then reads it directly) or when either component is
    /// missing or unparseable.</summary>
    private static bool TryCombinedWetWeight(IReadOnlyDictionary<string, string> values, out double kg, out bool assumed, out bool imperial)
    {
        kg = 0; assumed = false; imperial = false;
        // A model's own "Wet Weight" wins over the component sum below — Extract reads it instead.
        if (values.TryGetValue("Wet Weight", out var direct) && !string.IsNullOrWhiteSpace(direct) && WeightUnits.TryParseMass(direct, out _, out _)) return false;
        if (!values.TryGetValue("Dry Weight", out var dry) || string.IsNullOrWhiteSpace(dry) || !WeightUnits.TryParseMass(dry, out var dryKg, out var dryAssumed)) return false;
        if (!values.TryGetValue("Water Weight", out var water) || string.IsNullOrWhiteSpace(water) || !WeightUnits.TryParseMass(water, out var waterKg, out var waterAssumed)) return false;
        // The sum is taken in kilograms, so a dry weight in pounds plus a water weight in
        // kilograms still adds up correctly.
        kg = dryKg + waterKg;
        assumed = dryAssumed || waterAssumed;
        // If either component is written in pounds, the CG axes default to inches, even when the
        // other component is metric.
        imperial = dry.Contains("lb", StringComparison.OrdinalIgnoreCase) || water.Contains("lb", StringComparison.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>True when <paramref name="values"/> holds any recognised weight or CG column.</summary>
    public static bool HasWeightData(IReadOnlyDictionary<string, string> values)
    {
        foreach (var key in DataKeys)
            if (values.ContainsKey(key)) return true;
        return false;
    }

    /// <summary>The unit of the first weight value found, in <paramref name="basis"/>'s property order:
    /// <see cref="LengthUnit.Inch"/> when it is in pounds, else <see cref="LengthUnit.Millimetre"/>,
    /// which is also the default when no weight is found.</summary>
    public static LengthUnit GuessUnit(IEnumerable<DiffElement> elements, WeightBasis basis = WeightBasis.Dry)
    {
        foreach (var el in elements)
            foreach (var prop in WeightProperties(basis))
                if (el.Values.TryGetValue(prop, out var raw) && !string.IsNullOrWhiteSpace(raw)) return raw.Contains("lb", StringComparison.OrdinalIgnoreCase) ? LengthUnit.Inch : LengthUnit.Millimetre;
        return LengthUnit.Millimetre;
    }

    /// <summary>Reads an element's centre of gravity in metres: the report's combined "CG Point" column
    /// first, then the split "LCG"/"TCG"/"VCG" columns, both in <paramref name="unit"/>'s unit
    /// (<see cref="LengthUnit.Auto"/> is read as Millimetre) — or null.</summary>
    public static CgPoint? ReadCg(IReadOnlyDictionary<string, string> values, LengthUnit unit)
    {
        // Auto is handled here as well, so that callers outside Extract get the same millimetre
        // default.
        if (unit is LengthUnit.Auto) unit = LengthUnit.Millimetre;
        // The combined column takes precedence; the split columns are used only when "CG Point" is
        // absent or fails to parse.
        if (values.TryGetValue("CG Point", out var cgRaw) && WeightUnits.TryParsePoint(cgRaw, out var x, out var y, out var z))
            return new CgPoint(WeightUnits.ToMetres(x, unit), WeightUnits.ToMetres(y, unit), WeightUnits.ToMetres(z, unit));
        // All three split axes must be present and must parse, so a partial LCG/TCG/VCG set yields
        // null.
        if (values.TryGetValue("LCG", out var lcgRaw) && values.TryGetValue("TCG", out var tcgRaw) && values.TryGetValue("VCG", out var vcgRaw)
            && WeightUnits.TryParseLength(lcgRaw, unit, out var lcg) && WeightUnits.TryParseLength(tcgRaw, unit, out var tcg) && WeightUnits.TryParseLength(vcgRaw, unit, out var vcg))
            return new CgPoint(lcg, tcg, vcg);
        return null;
    }
}
