/*
 * Turns a computed weight summary, its loading conditions and optional per-file and per-spool
 * groupings into a standalone HTML report, or into two CSV exports. Build writes the lightship
 * table, its notes and its target checks first, then the optional group tables, then one table per
 * loading condition. The private helpers Row, GroupTable and Checks each append their section to
 * the StringBuilder they are given. ItemsCsv lists one row per element from
 * WeightCalculator.Effective, and SummaryCsv writes group, file, spool and condition totals as
 * blocks separated by blank lines. Every number is formatted with the invariant culture, so
 * decimals use a dot whatever the machine's locale.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Workbench.Core.Weights;

/// <summary>A weights report written as HTML: readable on its own, printable as it is, and no library.</summary>
public static class WeightsReport
{
    /// <summary>
    /// Passing now fixes the timestamp, so the same inputs give the same text; otherwise the local
    /// clock is used. A null or empty byFile or bySpool only drops that section. conditions,
    /// summary.LightshipChecks and each condition's Checks are read without null checks, so they
    /// must be lists, which may be empty.
    /// </summary>
    public static string Build(string title, WeightsDocument doc, WeightSummary summary,
                               IReadOnlyList<ConditionResult> conditions,
                               IReadOnlyList<GroupResult> byFile = null,
                               IReadOnlyList<GroupResult> bySpool = null,
                               DateTime? now = null)
    {
        var sb = new StringBuilder();
        // The stylesheet is inline so the file shows the same when opened or printed on its own.
        // The Green, Amber, Red and None classes are picked by Checks, which writes each check's
        // Status text straight into the class attribute.
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">")
          .Append("<title>").Append(Esc(title)).Append(" - weights</title>")
          .Append("<style>")
          .Append("body{font:13px/1.4 Segoe UI,Arial,sans-serif;margin:24px;color:#222}")
          .Append("h1{font-size:20px;margin:0 0 2px}h2{font-size:15px;margin:22px 0 6px}")
          .Append(".sub{color:#666;margin-bottom:10px}")
          .Append("table{border-collapse:collapse;width:100%}")
          .Append("th,td{border-bottom:1px solid #ddd;padding:4px 8px;text-align:left}")
          .Append("th{background:#f2f4f7;font-size:12px}")
          .Append("td.n,th.n{text-align:right;font-variant-numeric:tabular-nums}")
          .Append("tr.total td{font-weight:600;border-top:2px solid #999;background:#fafafa}")
          .Append(".light{display:inline-block;width:11px;height:11px;border-radius:50%;vertical-align:-1px;margin-right:5px}")
          .Append(".Green{background:#2e9d4f}.Amber{background:#e0a100}.Red{background:#d64545}.None{background:#bbb}")
          .Append(".note{color:#8a5a00;margin:6px 0}.small{color:#777;font-size:11px;margin-top:18px}")
          .Append("@media print{body{margin:10mm}}</style></head><body>");
        sb.Append("<h1>").Append(Esc(title)).Append(" - weights</h1>")
          .Append("<div class=\"sub\">")
          .Append(Esc((now ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm", Inv)))
          .Append(" &middot; ").Append(doc.Basis == WeightBasis.Wet ? "wet weights (with what the pipes carry)" : "dry weights")
          .Append(" &middot; kg, metres")
          .Append("</div>");

        // Lightship first, because it is the document: the loading conditions are worked against it.
        sb.Append("<h2>Lightship</h2>");
        // Nine header cells; Row writes five cells, then either four more or one cell spanning
        // four, so every row stays aligned with this header.
        sb.Append("<table><tr><th>Group</th><th class=\"n\">Elements</th><th class=\"n\">Weight kg</th>")
          .Append("<th class=\"n\">Margin %</th><th class=\"n\">Total kg</th>")
          .Append("<th class=\"n\">LCG</th><th class=\"n\">TCG</th><th class=\"n\">VCG</th>")
          .Append("<th class=\"n\">Centre from</th></tr>");
        foreach (var g in summary.Groups) Row(sb, g, total: false);
        Row(sb, summary.Lightship, total: true);
        sb.Append("</table>");
        // Append adds the lightship after the groups, so elements without weight are reported for
        // the totals too, not just for each group.
        foreach (var g in summary.Groups.Append(summary.Lightship))
            if (g.WithoutWeight > 0)
                sb.Append("<div class=\"note\">").Append(Esc(g.Name)).Append(": ").Append(g.WithoutWeight)
                  .Append(" element(s) have no weight and are not in the sum.</div>");
        // The 0.999 threshold keeps rounding from raising the note when coverage is complete;
        // coverage 0.95 prints "95 %". An empty lightship (0 kg) gets no note.
        if (summary.Lightship.TotalKg > 0 && summary.Lightship.CgCoverage < 0.999)
            sb.Append("<div class=\"note\">The centre of gravity is worked out from ")
              .Append((summary.Lightship.CgCoverage * 100).ToString("0.#", Inv))
              .Append(" % of the weight: the rest has no centre of gravity.</div>");
        // One note reports both counts, even when only one of them is non-zero.
        if (summary.Excluded > 0 || summary.Edited > 0)
            sb.Append("<div class=\"note\">").Append(summary.Edited)
              .Append(" element(s) have a weight, a group or a centre of gravity changed by hand; ")
              .Append(summary.Excluded).Append(" are left out of the sums.</div>");
        Checks(sb, "Lightship against its target", summary.LightshipChecks);

        GroupTable(sb, "By file", byFile);
        GroupTable(sb, "By spool", bySpool);

        foreach (var c in conditions)
        {
            sb.Append("<h2>").Append(Esc(c.Name)).Append("</h2>");
            sb.Append("<table><tr><th>Item</th><th>Category</th><th class=\"n\">Filled %</th>")
              .Append("<th class=\"n\">Weight kg</th><th class=\"n\">LCG</th><th class=\"n\">TCG</th>")
              .Append("<th class=\"n\">VCG</th></tr>");
            foreach (var r in c.Rows)
                sb.Append("<tr><td>").Append(Esc(r.Name)).Append("</td><td>").Append(Esc(r.Category))
                  .Append("</td><td class=\"n\">").Append(r.Percent.ToString("0.#", Inv))
                  .Append("</td><td class=\"n\">").Append(Kg(r.Kg))
                  .Append("</td><td class=\"n\">").Append(M(r.Cg.L))
                  .Append("</td><td class=\"n\">").Append(M(r.Cg.T))
                  .Append("</td><td class=\"n\">").Append(M(r.Cg.V)).Append("</td></tr>");
            // The colspan of 3 covers the Item, Category and Filled % columns, so the displacement
            // lands under Weight kg.
            sb.Append("<tr class=\"total\"><td colspan=\"3\">Displacement</td>")
              .Append("<td class=\"n\">").Append(Kg(c.TotalKg)).Append("</td>");
            // Without a centre of gravity one cell spans the three CG columns, keeping the
            // seven-column layout.
            if (c.Cg is { } cg)
                sb.Append("<td class=\"n\">").Append(M(cg.L)).Append("</td><td class=\"n\">").Append(M(cg.T))
                  .Append("</td><td class=\"n\">").Append(M(cg.V)).Append("</td>");
            else
                sb.Append("<td class=\"n\" colspan=\"3\">no centre of gravity</td>");
            sb.Append("</tr></table>");
            Checks(sb, "Against its target", c.Checks);
        }
        sb.Append("<div class=\"small\">Green: within 80 % of the tolerance. Amber: within the tolerance. ")
          .Append("Red: outside it. The weights come from the properties of the models; tanks are filled to a ")
          .Append("percentage of their capacity with the centre of gravity of the tank (an estimate, not a ")
          .Append("sounding table).</div>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Seven columns: like the lightship table but without Margin % and Total kg. Nothing is
    /// written, not even the heading, for a null or empty list.
    /// </summary>
    private static void GroupTable(StringBuilder sb, string heading, IReadOnlyList<GroupResult> rows)
    {
        if (rows is null || rows.Count == 0)
            return;
        sb.Append("<h2>").Append(Esc(heading)).Append("</h2>");
        sb.Append("<table><tr><th>Name</th><th class=\"n\">Elements</th><th class=\"n\">Weight kg</th>")
          .Append("<th class=\"n\">LCG</th><th class=\"n\">TCG</th><th class=\"n\">VCG</th>")
          .Append("<th class=\"n\">Centre from</th></tr>");
        foreach (var g in rows)
        {
            sb.Append("<tr><td>").Append(Esc(g.Name)).Append("</td><td class=\"n\">").Append(g.Items)
              .Append("</td><td class=\"n\">").Append(Kg(g.Kg)).Append("</td>");
            // Coverage is a fraction shown as a whole percent: 0.876 prints "88 %". Without a CG,
            // four columns are covered by a single dash.
            if (g.Cg is { } cg)
                sb.Append("<td class=\"n\">").Append(M(cg.L)).Append("</td><td class=\"n\">").Append(M(cg.T))
                  .Append("</td><td class=\"n\">").Append(M(cg.V))
                  .Append("</td><td class=\"n\">").Append((g.CgCoverage * 100).ToString("0", Inv)).Append(" %</td>");
            else
                sb.Append("<td class=\"n\" colspan=\"4\">-</td>");
            sb.Append("</tr>");
        }
        sb.Append("</table>");
    }

    /// <summary>
    /// total only switches on the bold, top-ruled style; the cells are the same as for a group row.
    /// </summary>
    private static void Row(StringBuilder sb, GroupResult g, bool total)
    {
        sb.Append(total ? "<tr class=\"total\"><td>" : "<tr><td>").Append(Esc(g.Name))
          .Append("</td><td class=\"n\">").Append(g.Items)
          .Append("</td><td class=\"n\">").Append(Kg(g.Kg))
          .Append("</td><td class=\"n\">").Append(g.MarginPercent.ToString("0.##", Inv))
          .Append("</td><td class=\"n\">").Append(Kg(g.TotalKg)).Append("</td>");
        if (g.Cg is { } cg)
            sb.Append("<td class=\"n\">").Append(M(cg.L)).Append("</td><td class=\"n\">").Append(M(cg.T))
              .Append("</td><td class=\"n\">").Append(M(cg.V))
              .Append("</td><td class=\"n\">").Append((g.CgCoverage * 100).ToString("0", Inv)).Append(" %</td>");
        else
            sb.Append("<td class=\"n\" colspan=\"4\">-</td>");
        sb.Append("</tr>");
    }

    /// <summary>
    /// An empty list writes nothing, so a condition without targets shows no heading either.
    /// </summary>
    private static void Checks(StringBuilder sb, string heading, IReadOnlyList<TargetCheck> checks)
    {
        if (checks.Count == 0)
            return;
        sb.Append("<p><b>").Append(Esc(heading)).Append("</b></p>");
        sb.Append("<table><tr><th></th><th>Value</th><th class=\"n\">Target</th><th class=\"n\">Actual</th>")
          .Append("<th class=\"n\">Difference</th><th class=\"n\">Tolerance</th></tr>");
        foreach (var c in checks)
        {
            // Only a check named exactly "Weight" is treated as a mass: its values get " kg" and
            // its tolerance " %". Every other check is shown in metres with a tolerance in metres.
            var pct = c.What == "Weight";
            var unit = pct ? " kg" : " m";
            // A NaN actual prints "unknown" and a NaN delta "-". Positive deltas get an explicit
            // "+", while negatives keep their own sign from Num: 120 prints "+120 kg" and -0.05
            // prints "-0.05 m".
            sb.Append("<tr><td><span class=\"light ").Append(c.Status).Append("\"></span></td>")
              .Append("<td>").Append(Esc(c.What)).Append("</td>")
              .Append("<td class=\"n\">").Append(Num(c.Target)).Append(unit).Append("</td>")
              .Append("<td class=\"n\">")
              .Append(double.IsNaN(c.Actual) ? "unknown" : Num(c.Actual) + unit).Append("</td>")
              .Append("<td class=\"n\">")
              .Append(double.IsNaN(c.Delta) ? "-" : (c.Delta >= 0 ? "+" : "") + Num(c.Delta) + unit).Append("</td>")
              .Append("<td class=\"n\">&plusmn;").Append(c.Tolerance.ToString("0.###", Inv))
              .Append(pct ? " %" : " m").Append("</td></tr>");
        }
        sb.Append("</table>");
    }

    // ----- CSV: the same numbers, for Excel, where a planner finishes their check -----

    public static string ItemsCsv(IEnumerable<WeightItem> items, WeightsDocument doc)
    {
        var sb = new StringBuilder();
        // Twelve columns, with CRLF line endings as in the CSV convention.
        sb.Append("Model,Element,GlobalId,Name,Stock name,Group,Weight kg,LCG m,TCG m,VCG m,Edited,Excluded\r\n");
        foreach (var e in WeightCalculator.Effective(items, doc))
        {
            var it = e.Item;
            // Model, Name and StockName go through Csv, which calls IndexOfAny, so they must not
            // be null; only GlobalId is replaced by "" when missing.
            sb.Append(Csv(it.Model)).Append(',').Append(it.Label.ToString(Inv)).Append(',')
              .Append(Csv(it.GlobalId ?? "")).Append(',').Append(Csv(it.Name)).Append(',')
              .Append(Csv(it.StockName)).Append(',').Append(Csv(e.Group)).Append(',')
              .Append(it.Kg is { } kg ? kg.ToString("0.###", Inv) : "");
            // Three empty cells stand in for LCG, TCG and VCG, keeping Edited and Excluded in
            // their columns.
            if (it.Cg is { } cg)
                sb.Append(',').Append(cg.L.ToString("0.####", Inv)).Append(',')
                  .Append(cg.T.ToString("0.####", Inv)).Append(',')
                  .Append(cg.V.ToString("0.####", Inv));
            else
                sb.Append(",,,");
            sb.Append(',').Append(e.Edited ? "yes" : "").Append(',').Append(e.Excluded ? "yes" : "")
              .Append("\r\n");
        }
        return sb.ToString();
    }

    public static string SummaryCsv(WeightSummary summary, IReadOnlyList<ConditionResult> conditions,
                                    IReadOnlyList<GroupResult> byFile = null,
                                    IReadOnlyList<GroupResult> bySpool = null)
    {
        var sb = new StringBuilder();
        // Eleven columns. Unlike the HTML tables, numbers use no thousands separator, because a
        // comma would split the field.
        sb.Append("Group,Elements,Without weight,Without centre,Weight kg,Margin %,Total kg,LCG m,TCG m,VCG m,Centre from %\r\n");
        foreach (var g in summary.Groups.Append(summary.Lightship))
        {
            sb.Append(Csv(g.Name)).Append(',').Append(g.Items).Append(',').Append(g.WithoutWeight).Append(',')
              .Append(g.WithoutCg).Append(',').Append(g.Kg.ToString("0.###", Inv)).Append(',')
              .Append(g.MarginPercent.ToString("0.##", Inv)).Append(',')
              .Append(g.TotalKg.ToString("0.###", Inv));
            // Four empties cover LCG, TCG, VCG and Centre from %.
            if (g.Cg is { } cg)
                sb.Append(',').Append(cg.L.ToString("0.####", Inv)).Append(',')
                  .Append(cg.T.ToString("0.####", Inv)).Append(',')
                  .Append(cg.V.ToString("0.####", Inv)).Append(',')
                  .Append((g.CgCoverage * 100).ToString("0", Inv));
            else
                sb.Append(",,,,");
            sb.Append("\r\n");
        }

        // Each block starts with a blank line and its own header row, so one sheet holds several
        // tables one below another.
        GroupRows(sb, "File", byFile);
        GroupRows(sb, "Spool", bySpool);
        if (conditions.Count > 0)
        {
            sb.Append("\r\nCondition,Item,Category,Filled %,Weight kg,LCG m,TCG m,VCG m\r\n");
            foreach (var c in conditions)
            {
                foreach (var r in c.Rows)
                    sb.Append(Csv(c.Name)).Append(',').Append(Csv(r.Name)).Append(',').Append(Csv(r.Category))
                      .Append(',').Append(r.Percent.ToString("0.#", Inv)).Append(',')
                      .Append(r.Kg.ToString("0.###", Inv)).Append(',')
                      .Append(r.Cg.L.ToString("0.####", Inv)).Append(',')
                      .Append(r.Cg.T.ToString("0.####", Inv)).Append(',')
                      .Append(r.Cg.V.ToString("0.####", Inv)).Append("\r\n");
                // The two empty fields after "Displacement" fill Category and Filled %, so the
                // total weight lands in the Weight kg column.
                sb.Append(Csv(c.Name)).Append(",Displacement,,,").Append(c.TotalKg.ToString("0.###", Inv));
                if (c.Cg is { } cg)
                    sb.Append(',').Append(cg.L.ToString("0.####", Inv)).Append(',')
                      .Append(cg.T.ToString("0.####", Inv)).Append(',')
                      .Append(cg.V.ToString("0.####", Inv));
                else sb.Append(",,,");
                sb.Append("\r\n");
            }
        }
        return sb.ToString();
    }

    private static void GroupRows(StringBuilder sb, string what, IReadOnlyList<GroupResult> rows)
    {
        if (rows is null || rows.Count == 0)
            return;
        sb.Append("\r\n").Append(what).Append(",Elements,Weight kg,LCG m,TCG m,VCG m,Centre from %\r\n");
        foreach (var g in rows)
        {
            sb.Append(Csv(g.Name)).Append(',').Append(g.Items).Append(',')
              .Append(g.Kg.ToString("0.###", Inv));
            if (g.Cg is { } cg)
                sb.Append(',').Append(cg.L.ToString("0.####", Inv)).Append(',')
                  .Append(cg.T.ToString("0.####", Inv)).Append(',')
                  .Append(cg.V.ToString("0.####", Inv)).Append(',')
                  .Append((g.CgCoverage * 100).ToString("0", Inv));
            else sb.Append(",,,,");
            sb.Append("\r\n");
        }
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or line break, and doubles any inner
    /// quotes: 5" pipe, A becomes "5"" pipe, A".
    /// </summary>
    private static string Csv(string s) =>
        s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Encodes &lt;, &gt;, &amp; and quotes, so names from the models cannot break the markup.
    /// </summary>
    private static string Esc(string s) => WebUtility.HtmlEncode(s);
    /// <summary>
    /// HTML only: a thousands separator and one decimal, e.g. 12345.67 prints "12,345.7".
    /// </summary>
    private static string Kg(double v) => v.ToString("#,0.0", Inv);
    /// <summary>
    /// Always three decimals (1.5 prints "1.500"), whereas Num drops trailing zeros (1.5 prints
    /// "1.5").
    /// </summary>
    private static string M(double v) => v.ToString("0.000", Inv);
    private static string Num(double v) => v.ToString("0.###", Inv);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
