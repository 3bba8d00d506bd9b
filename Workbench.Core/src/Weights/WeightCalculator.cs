using System;
using System.Collections.Generic;
using System.Linq;

namespace Workbench.Core.Weights;

/// <summary>
/// The weight statement's arithmetic.
///
/// Three layers, and this file is ordered the way the data flows:
///
///   rules + overrides  →  GroupOf / Effective   which items count, in which group, with what values
///   items             →  Summarize / Condition   kg, LCG, TCG and VCG, partial or complete
///   result + target   →  Check                   which traffic light each number shows
///
/// It never touches a model, a thread or the UI.
/// </summary>
public static class WeightCalculator
{

    /// <summary>
    /// The group one item comes out in. Rules run in order and the first match wins:
    /// the specific rule goes first, the catch-all that names the category goes last.
    ///
    /// An item nothing matched is not dropped and not an error - it is listed under
    /// "Unassigned", because a weight report that silently loses weight is the one
    /// that gets a ship marked up.
    /// </summary>
    public static string GroupOf(WeightItem item, IReadOnlyList<GroupRule> rules)
    {
        foreach (var r in rules)
            if (r.Matches(item.Values)) return r.Group;
        // An empty rule list sends every item here.
        return WeightsDocument.Unassigned;
    }

    /// <summary>
    /// Every item with the overrides applied. This is what the table shows and what
    /// everything downstream sums over - so an edited value and an excluded item take
    /// effect by going through the same door as the imported ones, instead of being
    /// special cases threaded through the arithmetic.
    /// </summary>
    public static List<EffectiveItem> Effective(
        IEnumerable<WeightItem> items, WeightsDocument doc)
    {
        // Overrides keyed for a lookup per item, so this stays one pass.
        var byKey = new Dictionary<string, ItemOverride>(StringComparer.Ordinal);
        // If keys are duplicated, the later override replaces the earlier one.
        foreach (var o in doc.Overrides) byKey[o.Key] = o;

        var result = new List<EffectiveItem>();
        foreach (var item in items)
        {
            var naturalGroup = GroupOf(item, doc.Rules);

            // An override with nothing in it is treated the same as no override, so the item is
            // not flagged as edited.
            if (!byKey.TryGetValue(item.Key, out var o) || o.IsEmpty)
            {
                // The common case: no override, no copy. The group still has to be
                // computed - it is what the table shows and what Summarize groups by -
                // and it is the natural group, so nothing is marked edited.
                result.Add(new EffectiveItem(item, item, naturalGroup, naturalGroup, false, false));
                continue;
            }

            WeightItem changed = item;
            if (o.Kg is { } kgValue) changed = changed with { Kg = kgValue };

            // A COG is a unit, not three numbers - it is edited whole or not at all.
            // Editing L alone would put a valid X.XXm in the inspector while the
            // summary kept the old T and V, and nobody would notice until a transverse
            // moment went sideways. If any component was given, the other two come from
            // the item and the point is built whole.
            if (o.Lcg is not null || o.Tcg is not null || o.Vcg is not null)
            {
                changed = changed with
                {
                    Cg = new CgPoint(
                        o.Lcg ?? item.Cg?.L ?? 0,
                        o.Tcg ?? item.Cg?.T ?? 0,
                        o.Vcg ?? item.Cg?.V ?? 0)
                };
            }

            // A null or empty override group falls back to the rules' group.
            var group = string.IsNullOrEmpty(o.Group) ? naturalGroup : o.Group!;
            result.Add(new EffectiveItem(changed, item, group, naturalGroup,
                o.ChangesValues, o.Excluded));
        }
        return result;
    }

    /// <summary>
    /// The complete result for the document's items: per-group totals, the ship's
    /// Lightship line, and every configured target checked against it.
    /// </summary>
    public static WeightSummary Summarize(IEnumerable<WeightItem> items, WeightsDocument doc)
        => Summarize(Effective(items, doc), doc);

    public static WeightSummary Summarize(
        IReadOnlyList<EffectiveItem> items, WeightsDocument doc)
    {
        // Groups in the order the document defines them, then anything the rules
        // produced that the document does not know about - in first-seen order, because
        // "Steel" and "Unassigned" are neither defined nor alphabetically where they
        // belong, and a weight report that reorders between two reads of the same file
        // cannot be proofread.
        var order = new List<string>(doc.Groups.Select(g => g.Name));
        // If the document names the same group twice, ignoring case, the first margin wins;
        // GroupBy keeps ToDictionary from throwing on the duplicate key.
        var margins = doc.Groups
            .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().MarginPercent, StringComparer.OrdinalIgnoreCase);

        var acc = new Dictionary<string, Accumulator>(StringComparer.OrdinalIgnoreCase);
        int excluded = 0, edited = 0;

        foreach (var item in items)
        {
            // Excluded items do not sum - that is the point of excluding them - and so
            // they do not create a group either, or "Coatings" would keep a row with
            // nothing in it.
            if (item.Excluded) { excluded++; continue; }
            if (item.Edited) edited++;

            var g = item.Group;
            if (!acc.TryGetValue(g, out var a))
            {
                acc[g] = a = new Accumulator();
                // Matching is case-insensitive, so a rule output of "steel" joins the row of a
                // document group named "Steel" instead of adding a second row.
                if (!order.Contains(g, StringComparer.OrdinalIgnoreCase)) order.Add(g);
            }
            a.Add(item.Item);
        }

        var groups = new List<GroupResult>();
        foreach (var name in order)
        {
            acc.TryGetValue(name, out var a);
            // A document group with nothing in it is still a row: "Ballast water -
            // not loaded: 0.000 kg" is the same honest answer as the rest.
            groups.Add(Result(name, a ?? new Accumulator(),
                margins.TryGetValue(name, out var m) ? m : 0));
        }
        // "Unassigned" is only a row when something actually landed in it.
        groups.RemoveAll(g => g.Items == 0
            && string.Equals(g.Name, WeightsDocument.Unassigned, StringComparison.OrdinalIgnoreCase));

        // Lightship is the sum of every group, margins included - and it is a sum,
        // which means the CG that falls out of it is the balance of the ship, not a
        // measured or designed number, because the items it balances are themselves only
        // as good as their CG attributes.
        var lightship = Lightship(groups);
        var checks = doc.LightshipTarget is null
            ? []
            : Check(doc.LightshipTarget, lightship.TotalKg, lightship.Cg);

        return new WeightSummary(groups, lightship, checks, excluded, edited);
    }

    /// <summary>Items grouped by any key, alphabetically: the same arithmetic, no margins.</summary>
    public static List<GroupResult> GroupBy(
        IEnumerable<EffectiveItem> items, Func<EffectiveItem, string> keyOf)
    {
        var acc = new Dictionary<string, Accumulator>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var i in items)
        {
            if (i.Excluded) continue;
            var k = keyOf(i);
            if (!acc.TryGetValue(k, out var a)) { acc[k] = a = new Accumulator(); order.Add(k); }
            a.Add(i.Item);
        }
        // Groups are sorted by name so the output does not depend on the order the items arrive
        // in; margins are always zero here.
        return order.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                    .Select(k => Result(k, acc[k], 0)).ToList();
    }

    private static GroupResult Result(string name, Accumulator a, double marginPercent)
    {
        var margin = a.Kg * marginPercent / 100.0;
        return new GroupResult(
            name, a.Count, a.WithoutWeight, a.WithoutCg,
            a.Kg, marginPercent, margin, a.Kg + margin,
            a.CgKg > 0 ? new CgPoint(a.SumL / a.CgKg, a.SumT / a.CgKg, a.SumV / a.CgKg) : null,
            a.Kg > 0 ? a.CgKg / a.Kg : 0);
    }

    private static GroupResult Lightship(IReadOnlyList<GroupResult> groups)
    {
        // Kg is the sum of bare group masses and total includes each group's margin, so the
        // Lightship margin is only the difference, e.g. 100 t bare plus 5 t margin gives a margin
        // of 5 t.
        var kg = groups.Sum(g => g.Kg);
        var total = groups.Sum(g => g.TotalKg);
        var margin = total - kg;

        // Each group's CG is an average about a different weight: steel is an average
        // over tonnes of plate, ballast an average over tonnes of water, machinery an
        // average over equipment. Averaging the group averages would count every group
        // the same rather than by how much of the ship it is - so the Lightship CG
        // weights each group by its total, because that is the actual moment balance.
        double l = 0, t = 0, v = 0, cgKg = 0;
        foreach (var g in groups)
        {
            // A group with no CG, or with no positive total, is left out of the moment balance,
            // while its mass is still counted in kg and total above.
            if (g.Cg is not { } cg || g.TotalKg <= 0) continue;
            l += cg.L * g.TotalKg;
            t += cg.T * g.TotalKg;
            v += cg.V * g.TotalKg;
            cgKg += g.TotalKg;
        }

        var lightshipCg = cgKg > 0 ? new CgPoint(l / cgKg, t / cgKg, v / cgKg) : (CgPoint?)null;
        // Coverage is weighted by mass, e.g. 80 t at 1.0 and 20 t at 0.5 gives 0.9 rather than the
        // plain average of 0.75.
        var coverage = total > 0 ? groups.Sum(g => g.TotalKg * g.CgCoverage) / total : 0;

        return new GroupResult(
            "Lightship",
            groups.Sum(g => g.Items),
            groups.Sum(g => g.WithoutWeight),
            groups.Sum(g => g.WithoutCg),
            kg,
            kg > 0 ? margin / kg * 100 : 0,
            margin, total, lightshipCg,
            // A Lightship figure built from items that mostly lack a CG is a mass with a
            // CG attached, not a ship's Lightship - and the coverage says so, instead of
            // the trim check comparing a complete-looking number against a target.
            coverage);
    }

    // ------------------------------------------------------------------
    // selected loading conditions
    // ------------------------------------------------------------------

    /// <summary>
    /// A loading condition: the Lightship, when the condition includes it, plus each
    /// deadweight item at its fill percentage. A Lightship without a CG is excluded
    /// from the moment balance but included in the weight total.
    /// </summary>
    public static ConditionResult Condition(
        LoadCondition condition, WeightSummary lightship,
        IReadOnlyList<DeadweightItem> deadweight)
    {
        var rows = new List<ConditionRow>();
        double mL = 0, mT = 0, mV = 0, momentKg = 0, addedKg = 0;

        if (condition.IncludeLightship && lightship.Lightship.TotalKg > 0)
        {
            addedKg = lightship.Lightship.TotalKg;
            if (lightship.Lightship.Cg is { } lightshipCg)
            {
                mL += lightshipCg.L * addedKg;
                mT += lightshipCg.T * addedKg;
                mV += lightshipCg.V * addedKg;
                momentKg += addedKg;
                rows.Add(new ConditionRow("Lightship", "Lightship", 100, addedKg, lightshipCg));
            }
            else
            {
                // Lightship mass with no CG still enters momentKg so the condition total includes
                // it; withoutCg takes it back out again before dividing.
                momentKg += addedKg;
            }
        }

        double weightOnly = 0;
        foreach (var entry in condition.Entries)
        {
            var d = deadweight.FirstOrDefault(x =>
                string.Equals(x.Name, entry.Item, StringComparison.OrdinalIgnoreCase));
            // A condition entry that names no deadweight item is skipped and raises no error.
            if (d is null) continue;
            // The fill percentage is clamped to 0..100, so an entry of 120 loads the full tank and
            // a negative entry loads nothing.
            var percent = Math.Clamp(entry.Percent, 0, 100);
            var kg = d.Kg * percent / 100.0;
            // Empty tanks and items with zero or negative mass add no row, which keeps the
            // condition table to what is actually aboard.
            if (kg <= 0) continue;
            var cg = new CgPoint(d.Lcg, d.Tcg, d.Vcg);
            rows.Add(new ConditionRow(d.Name, d.Category, percent, kg, cg));
            mL += cg.L * kg; mT += cg.T * kg; mV += cg.V * kg;
            momentKg += kg;
            weightOnly += kg;
        }

        var total = momentKg;
        var withoutCg = condition.IncludeLightship && lightship.Lightship.Cg is null
            ? addedKg
            : 0;
        // The divisor is only the mass that contributed moments, e.g. 500 t of Lightship without a
        // CG plus 50 t of fuel gives a CG taken over the 50 t alone.
        var totalCgKg = total - withoutCg;
        var conditionCg = totalCgKg > 0
            ? new CgPoint(mL / totalCgKg, mT / totalCgKg, mV / totalCgKg)
            : (CgPoint?)null;
        var checks = condition.Target is null
            ? []
            : Check(condition.Target, total, conditionCg);

        return new ConditionResult(
            condition.Name, addedKg, weightOnly, total, conditionCg, rows, checks);
    }

    // ------------------------------------------------------------------
    // targets and the traffic lights
    // ------------------------------------------------------------------

    /// <summary>
    /// Every configured target, checked. A tolerance of zero is an exact match, and
    /// then any offset at all is red - which is right, because "the ship's stated
    /// Lightship does not balance" is not made better by rounding.
    /// </summary>
    public static List<TargetCheck> Check(WeightTarget target, double kg, CgPoint? cg)
    {
        var list = new List<TargetCheck>();

        void One(string what, double? wanted, double? actual)
        {
            if (wanted is null) return;
            if (actual is null)
            {
                // Wanted but not computable: no CG could be worked out and the target
                // still asks for this component. That is a "could not be checked" row
                // without a light, not an absent row, so the gap is visible instead of
                // the VCG line quietly disappearing.
                list.Add(new TargetCheck(what, wanted.Value, double.NaN, double.NaN,
                    target.CgToleranceM, Light.None));
                return;
            }
            var off = actual.Value - wanted.Value;
            list.Add(new TargetCheck(what, wanted.Value, actual.Value, off,
                target.CgToleranceM, Traffic(Math.Abs(off), target.CgToleranceM)));
        }

        if (target.Kg is { } wanted)
        {
            var off = kg - wanted;
            // The mass target is a percentage, like the margin, because a tolerance of
            // "50 kg" is the right answer for a 200 t boat and nonsense for a 20 t one.
            var pct = wanted != 0 ? off / wanted * 100 : (off == 0 ? 0 : double.PositiveInfinity);
            list.Add(new TargetCheck("Weight", wanted, kg, off,
                target.KgTolerancePercent,
                Traffic(Math.Abs(pct), target.KgTolerancePercent)));
        }

        One("LCG", target.Lcg, cg?.L);
        One("TCG", target.Tcg, cg?.T);
        One("VCG", target.Vcg, cg?.V);

        return list;
    }

    public static Light Worst(IEnumerable<TargetCheck> checks)
        => checks.Select(c => c.Status).DefaultIfEmpty(Light.None).Max();

    private static Light Traffic(double off, double tolerance)
    {
        if (double.IsNaN(off)) return Light.None;
        // The band up to 80 percent of tolerance is green and the rest is amber, e.g. with a 0.10
        // m tolerance, 0.08 m is green, 0.09 m is amber and 0.11 m is red.
        if (off <= tolerance * 0.8) return Light.Green;
        if (off <= tolerance) return Light.Amber;
        return Light.Red;
    }

    private sealed class Accumulator
    {
        public int Count, WithoutWeight, WithoutCg;
        public double Kg, CgKg, SumL, SumT, SumV;

        public void Add(WeightItem item)
        {
            Count++;
            // An item without a mass adds nothing to any sum, but it still counts toward WithoutCg
            // when it also lacks a CG, so both gaps stay reported.
            if (item.Kg is not { } kg) { WithoutWeight++; if (item.Cg is null) WithoutCg++; return; }
            Kg += kg;
            if (item.Cg is not { } cg) { WithoutCg++; return; }
            // CgKg only grows for items that have both a mass and a CG, which makes it the divisor
            // that matches the moment sums.
            CgKg += kg;
            SumL += cg.L * kg;
            SumT += cg.T * kg;
            SumV += cg.V * kg;
        }
    }
}
