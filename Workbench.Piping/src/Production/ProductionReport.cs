/*
 * Turns a pipe network and its spool summaries into production data (pipes to cut from stock,
 * joints and welds, per-spool totals) and renders that data as CSV and HTML reports. Build comes
 * first. It joins pipes with the modelled bends bent from them using a union-find, emits one cut
 * piece for each joined group that lies on a spool, and records a joint for each welded or fitted
 * connection and each branch tap that touches a spool. It then sums everything per spool.
 * SummaryCsv, CutListCsv, JointsCsv and Html format the resulting ProductionData, with all numbers
 * written in the invariant culture.
 */
using System.Globalization;
using System.Text;
using Workbench.Piping.Model;
using Workbench.Piping.Pcf;
using Workbench.Piping.Spools;

namespace Workbench.Piping.Production;

public static class ProductionReport
{
    /// <summary>
    /// Every number and date is formatted with this culture, so the decimal separator is always a
    /// dot and never the comma that also separates CSV fields.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A length of pipe, straight or bent, that is cut from stock.</summary>
    internal static bool CutAndMeasured(PipeComponent c) =>
        c.Kind is PipeKind.Pipe or PipeKind.BentPipe;

    /// <summary>A bend modelled as an elbow with the PCF keyword "BEND"; it is bent from the pipe it joins.</summary>
    internal static bool ModelledBend(PipeComponent c) =>
        c.Kind == PipeKind.Elbow
        && c.Properties.TryGetValue("PCF Keyword", out string? kw) && kw == "BEND";

    /// <summary>Works out what each spool needs: the pipes to cut from stock, the joints and welds between
    /// the parts, and the totals per spool.</summary>
    public static ProductionData Build(PipeNetwork network, IReadOnlyList<SpoolSummary> spools)
    {
        // Spools without a name are dropped here, so they produce no cut pieces, no production
        // row, and count as "not on a spool" for joints.
        var all = spools.Where(s => s.Name != null).ToList();
        // Maps each part id to the name of its spool; if a part is listed in more than one spool,
        // the spool that comes later in the list wins because the indexer overwrites.
        var spoolOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var s in all)
            foreach (var p in s.Parts)
                spoolOf[p.Id] = s.Name!;

        // Pipes and the bends made from them are grouped into one piece.
        var root = new Dictionary<string, string>(StringComparer.Ordinal);
        // Union-find lookup with path compression: an id never unioned has no entry and is its own
        // root, and each recursive call repoints the entry straight at the final root.
        string Find(string id) => root.TryGetValue(id, out string? parent) && parent != id ? root[id] = Find(parent) : id;
        // Links the root of x under the root of y, so all members of a merged group end up with
        // the same Find result.
        void Union(string x, string y) { var rx = Find(x); var ry = Find(y); if (rx != ry) root[rx] = ry; }

        // A modelled bend is bent from the pipe it joins, so there is no weld between them.
        bool NoWeldHere(PipeComponent a, PipeComponent b) =>
            ModelledBend(a) && (CutAndMeasured(b) || ModelledBend(b))
            || ModelledBend(b) && (CutAndMeasured(a) || ModelledBend(a));
        // Only pairs with no weld between them are merged. For example, pipe P1, bend E2 and pipe
        // P3 connected in a chain all share one root, while a pipe welded to a tee stays separate.
        foreach (var c in network.Connections)
        {
            // Connections whose ends cannot be found in the network are skipped rather than
            // merged.
            var a = network.Find(c.A);
            var b = network.Find(c.B);
            if (a != null && b != null && NoWeldHere(a, b))
                Union(c.A, c.B);
        }

        // Cutting: each group is one piece cut from stock. A modelled bend counts its recorded length and
        // one bend; a pipe counts its axis length and its bend nodes.
        var cut = new List<CutPipe>();
        // Components never merged form a group of one under their own id, so every pipe and
        // modelled bend lands in exactly one group.
        var groups = network.Components.Where(c => CutAndMeasured(c) || ModelledBend(c)).GroupBy(c => Find(c.Id));
        foreach (var group in groups)
        {
            // Sorting members by ordinal id makes the spool choice, the representative member and
            // the joined part name independent of network order.
            var members = group.OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
            // The group takes the spool of its first member, in id order, that is on a spool.
            string? spool = members.Select(m => spoolOf.TryGetValue(m.Id, out var s) ? s : null).FirstOrDefault(s => s != null);
            if (spool == null) continue; // not part of a spool
            // A modelled bend adds its recorded length, or 0 if none is recorded; a pipe adds the
            // straight distances between consecutive points of its axis.
            double length = members.Sum(m => ModelledBend(m) ? m.LengthMm ?? 0
                : m.AxisSegments().Sum(x => x.Point.DistanceTo(x.Next)));
            // For example, a pipe with two bend nodes merged with one modelled bend gives 2 + 1 =
            // 3 bends, and the piece is then listed as a bent pipe.
            int bends = members.Sum(m => ModelledBend(m) ? 1 : m.BendNodes.Count);
            // Weight stays null only when no member has a weight; otherwise members without a
            // weight count as 0 kg in the sum.
            double? weight = members.Any(m => m.WeightKg != null) ? members.Sum(m => m.WeightKg ?? 0) : null;
            // The first real pipe in id order supplies the stock name, sizes and material; a group
            // made only of modelled bends falls back to its first bend.
            var rep = members.FirstOrDefault(CutAndMeasured) ?? members[0];
            // A merged piece is named by its members joined with "+", e.g. "P1+E2+P3".
            string part = members.Count == 1 ? rep.Id : string.Join("+", members.Select(m => m.Id));
            cut.Add(new CutPipe(spool, part, rep.StockName,
                bends > 0 ? PipeKind.BentPipe : PipeKind.Pipe,
                rep.OuterDiameterMm, rep.ThicknessMm, length, bends, weight,
                rep.Properties.TryGetValue("PIPE_Material", out string? mat) ? mat.Trim() : ""));
        }
        // Cut pieces are listed by spool and then by part name, both compared ordinally.
        cut = cut.OrderBy(p => p.Spool, StringComparer.Ordinal).ThenBy(p => p.Part, StringComparer.Ordinal).ToList();

        var joints = new List<JointRecord>();
        // Joint rows and production lists only count spool elements; a free-standing component is not on one.
        foreach (var c in network.Connections)
        {
            // Joints are kept when at least one end is on a spool; a connection between two
            // free-standing components is skipped.
            bool ha = spoolOf.TryGetValue(c.A, out string? sa);
            bool hb = spoolOf.TryGetValue(c.B, out string? sb);
            if (!ha && !hb) continue;
            var a = network.Find(c.A); var b = network.Find(c.B);
            // Pairs merged above are skipped here because they are one piece bent from stock, not
            // a joint.
            if (a == null || b == null || NoWeldHere(a, b)) continue;
            var pa = a.Ports.FirstOrDefault(p => p.Index == c.PortA);
            var pb = b.Ports.FirstOrDefault(p => p.Index == c.PortB);
            // A's end code is used unless it is "BW", in which case B's is used. So "BW" with "FL"
            // gives "FL", "SW" with "BW" gives "SW", and two "BW" ends give "BW".
            string end = PcfBuilder.EndCode(pa) != "BW" ? PcfBuilder.EndCode(pa) : PcfBuilder.EndCode(pb);
            // The "weld size" of a weld is the size of what it joins.
            double? size = pa?.NominalMm ?? pb?.NominalMm;
            // The larger outside diameter of the two parts; it is null only when neither part has
            // one.
            double? outer = Max(a.OuterDiameterMm, b.OuterDiameterMm);
            // A joint counts as a field joint when either end is off every spool or the two ends
            // belong to different spools.
            bool field = !ha || !hb || sa != sb;
            // Only butt and socket welds are counted as welded; the last two arguments are the
            // nominal size and the outside diameter, and each falls back to the other when
            // missing.
            joints.Add(new JointRecord(sa, a.Id, sb, b.Id, end, end == "BW" || end == "SW", field, size ?? outer, outer ?? size));
        }
        // A branch is welded into the pipe it is taken from.
        foreach (var t in network.Taps)
        {
            // Taps follow the same spool rules as connections: skipped when neither the branch nor
            // the host is on a spool, and field when the spools differ or one side is off a spool.
            bool ha = spoolOf.TryGetValue(t.Branch, out string? sa);
            bool hb = spoolOf.TryGetValue(t.Host, out string? sb);
            if (!ha && !hb) continue;
            var branch = network.Find(t.Branch);
            // The host only has to exist; the joint's sizes come from the branch, never from the
            // host.
            if (branch == null || network.Find(t.Host) == null) continue;
            var port = branch.Ports.FirstOrDefault(p => p.Index == t.BranchPort);
            bool field = !ha || !hb || sa != sb;
            // The tapping is no larger than the branch, however large the header is.
            joints.Add(new JointRecord(sa, t.Branch, sb, t.Host, "TAP", true, field,
                port?.NominalMm ?? branch.OuterDiameterMm, branch.OuterDiameterMm ?? port?.NominalMm));
        }
        // Joints are ordered by the spool of A, or of B when A is off every spool, and then by the
        // two part ids.
        joints = joints.OrderBy(j => j.SpoolA ?? j.SpoolB, StringComparer.Ordinal).ThenBy(j => j.PartA, StringComparer.Ordinal).ThenBy(j => j.PartB, StringComparer.Ordinal).ToList();

        // A field weld between two spools is shared half and half between them.
        var spoolNames = new HashSet<string>(all.Select(s => s.Name), StringComparer.Ordinal);
        // Weight of a joint in a spool's field-weld figures: 0.5 for a field joint between two
        // different named spools, so each of them takes half, and 1 otherwise. For example, a 2
        // inch-dia field weld between S1 and S2 adds 1.0 to each spool.
        double SplitWeld(JointRecord j) => j.Field && j.SpoolA != null && j.SpoolB != null && j.SpoolA != j.SpoolB
            && spoolNames.Contains(j.SpoolA) && spoolNames.Contains(j.SpoolB) ? 0.5 : 1;

        // Spool rows are built in the order of the input spool list.
        var built = new List<SpoolProduction>();
        foreach (var s in all)
        {
            // The cut pieces of this spool, matched by name.
            var c = cut.Where(p => p.Spool == s.Name).ToList();
            // A joint between two spools appears in both spools' lists here, so per-spool counts
            // can add up to more than the number of joints.
            var j = joints.Where(j => j.Involves(s.Name!)).ToList();
            // Shop welds are welded non-field joints, field welds are welded field joints, and
            // other joints are the unwelded ones such as flanged or screwed.
            built.Add(new SpoolProduction(s.Name!, s.Proposed, s.Parts.Count, s.WeightKg,
                c.Count, c.Sum(p => p.LengthMm), c.Sum(p => p.Bends),
                j.Count(x => x.Welded && !x.Field), j.Count(x => x.Welded && x.Field), j.Count(x => !x.Welded),
                // Inch-dia is the weld size; the weld length is the circumference of the pipe.
                j.Sum(x => x.InchDiameter), j.Sum(x => x.WeldLengthMm),
                j.Where(x => !x.Field).Sum(x => x.InchDiameter),
                j.Where(x => x.Field).Sum(x => x.InchDiameter * SplitWeld(x)),
                j.Sum(SplitWeld),
                SurfaceArea.OfPartsM2(s.Parts)));
        }
        return new ProductionData(built, cut, joints);
    }

    /// <summary>
    /// Larger of two optional values: a null on one side yields the other value, and both null
    /// yields null.
    /// </summary>
    private static double? Max(double? a, double? b) => a == null ? b : b == null ? a : Math.Max(a.Value, b.Value);

    /// <summary>
    /// Header and data rows end in CRLF, and the paint and hours columns appear only when their
    /// settings are set, so the column count depends on the arguments.
    /// </summary>
    public static string SummaryCsv(ProductionData data, ProductivityRates? rates = null, PaintSettings? paint = null)
    {
        // A null rates argument falls back to the None rates, which leaves out the hours column.
        rates ??= ProductivityRates.None;
        bool hours = rates.IsSet;
        bool paints = paint?.IsSet == true;
        var sb = new StringBuilder();
        sb.Append("Spool,Proposed,Parts,Weight kg,Pipes to cut,Pipe length mm,Bends,Shop welds,Field welds,Other joints,Weld inch-dia,Weld length m,Surface m2"
                  + (paints ? ",Paint litres" : "") + (hours ? ",Hours" : "") + "\r\n");
        // One row per spool, in the order of data.Spools. Weld length is converted from mm to
        // metres, and text fields pass through Csv quoting.
        foreach (var s in data.Spools)
            sb.Append(Csv(s.Name)).Append(',').Append(s.Proposed ? "yes" : "").Append(',').Append(s.Parts).Append(',')
              .Append(N(s.WeightKg, "0.###")).Append(',').Append(s.CutPipes).Append(',').Append(N(s.PipeLengthMm, "0.#")).Append(',')
              .Append(s.Bends).Append(',').Append(s.ShopWelds).Append(',').Append(s.FieldWelds).Append(',').Append(s.OtherJoints).Append(',')
              .Append(N(s.InchDiameter, "0.##")).Append(',').Append(N(s.WeldLengthMm / 1000, "0.###")).Append(',')
              .Append(N(s.SurfaceM2, "0.###")).Append(paints ? "," + N(paint!.Litres(s.SurfaceM2), "0.##") : "")
              .Append(hours ? "," + N(rates.Hours(s), "0.##") : "").Append("\r\n");
        // Totals row.
        sb.Append("Total,,").Append(data.Spools.Sum(s => s.Parts)).Append(',').Append(N(data.TotalWeightKg, "0.###")).Append(',')
          .Append(data.TotalCutPipes).Append(',').Append(N(data.TotalPipeLengthMm, "0.#")).Append(',')
          .Append(data.CutPipes.Sum(p => p.Bends)).Append(',').Append(data.ShopWelds).Append(',').Append(data.FieldWelds).Append(',').Append(data.OtherJoints).Append(',')
          .Append(N(data.InchDiameter, "0.##")).Append(',').Append(N(data.WeldLengthMm / 1000, "0.###")).Append(',')
          .Append(N(data.TotalSurfaceM2, "0.###")).Append(paints ? "," + N(paint!.Litres(data.TotalSurfaceM2), "0.##") : "")
          .Append(hours ? "," + N(data.Hours(rates), "0.##") : "").Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// One row per cut piece; an unknown outside diameter, wall thickness or weight is written as
    /// an empty cell rather than 0.
    /// </summary>
    public static string CutListCsv(ProductionData data)
    {
        var sb = new StringBuilder("Spool,Part,Stock name,Kind,Outside diameter mm,Wall mm,Length mm,Bends,Weight kg\r\n");
        foreach (var p in data.CutPipes)
            sb.Append(Csv(p.Spool)).Append(',').Append(Csv(p.Part)).Append(',').Append(Csv(p.StockName)).Append(',')
              .Append(p.Kind == PipeKind.BentPipe ? "Bent pipe" : "Pipe").Append(',')
              .Append(p.OdMm != null ? N(p.OdMm.Value, "0.##") : "").Append(',')
              .Append(p.ThicknessMm != null ? N(p.ThicknessMm.Value, "0.##") : "").Append(',')
              .Append(N(p.LengthMm, "0.#")).Append(',').Append(p.Bends).Append(',')
              .Append(p.WeightKg != null ? N(p.WeightKg.Value, "0.###") : "").Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// One row per joint. The first column is the spool of A, or of B when A is off every spool;
    /// "Other spool" holds spool B only for field joints whose two ends are both on spools.
    /// </summary>
    public static string JointsCsv(ProductionData data)
    {
        var sb = new StringBuilder("Spool,Other spool,Part A,Part B,Joint,Where,Nominal diameter mm,Inch-dia,Weld length mm\r\n");
        // Inch-dia and weld length are left empty for unwelded joints.
        foreach (var j in data.Joints)
            sb.Append(Csv(j.SpoolA ?? j.SpoolB ?? "")).Append(',').Append(Csv(j.Field ? (j.SpoolA != null && j.SpoolB != null ? j.SpoolB : "") ?? "" : "")).Append(',')
              .Append(Csv(j.PartA)).Append(',').Append(Csv(j.PartB)).Append(',')
              .Append(Csv(JointName(j.EndType))).Append(',').Append(j.Field ? "Field" : "Shop").Append(',')
              .Append(j.DiameterMm != null ? N(j.DiameterMm.Value, "0.##") : "").Append(',')
              .Append(j.Welded ? N(j.InchDiameter, "0.##") : "").Append(',')
              .Append(j.Welded ? N(j.WeldLengthMm, "0.#") : "").Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Maps end codes to readable joint names; any unknown code is shown unchanged.
    /// </summary>
    public static string JointName(string endType) => endType switch
    {
        "BW" => "Butt weld",
        "SW" => "Socket weld",
        "TAP" => "Branch weld",
        "FL" => "Flanged",
        "SC" => "Screwed",
        "CP" => "Compression",
        "GL" => "Glued",
        _ => endType,
    };

    // HTML

    public static string Html(string title, ProductionData data, DateTime? now = null,
        ProductivityRates? rates = null, StockOptions? stock = null, PaintSettings? paint = null)
    {
        // A null rates argument falls back to the None rates; the hours column and note are only
        // written when the rates are set, and the paint column only when paint settings are set.
        rates ??= ProductivityRates.None;
        bool hours = rates.IsSet;
        bool paints = paint?.IsSet == true;
        var sb = new StringBuilder();
        // The print rule keeps each spool section on one page where possible.
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Esc(title)).Append(" - production</title><style>")
          .Append("body{font:13px/1.4 Segoe UI,Arial,sans-serif;margin:24px;color:#222}h1{font-size:20px;margin:0 0 2px}h2{font-size:15px;margin:22px 0 6px}h3{font-size:14px;margin:18px 0 4px}")
          .Append(".sub{color:#666;margin-bottom:14px}table{border-collapse:collapse;width:100%;margin-bottom:6px}th,td{border-bottom:1px solid #ddd;padding:4px 8px;text-align:left}")
          .Append("th{background:#f2f4f7;font-size:12px}td.n,th.n{text-align:right;font-variant-numeric:tabular-nums}tr.total td{font-weight:600;border-top:2px solid #999;background:#fafafa}")
          .Append(".field{color:#a05a00;font-weight:600}.small{color:#777;font-size:11px}@media print{body{margin:10mm}.spool{page-break-inside:avoid}}</style></head><body>");
        // Passing a fixed now gives the same output on every run; without it the current local
        // time is used.
        sb.Append("<h1>").Append(Esc(title)).Append(" - production</h1><div class=\"sub\">").Append(Esc((now ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm", Inv))).Append(" &middot; ").Append(data.Spools.Count).Append(" spool(s) &middot; mm, kg</div>");

        // Unlike the CSV summary, this table shows pipe length in metres rather than millimetres.
        sb.Append("<h2>Spools</h2><table><tr><th>Spool</th><th class=\"n\">Parts</th><th class=\"n\">Weight kg</th><th class=\"n\">Pipes to cut</th><th class=\"n\">Pipe length m</th><th class=\"n\">Bends</th>")
          .Append("<th class=\"n\">Shop welds</th><th class=\"n\">Field welds</th><th class=\"n\">Other joints</th><th class=\"n\">Inch-dia</th><th class=\"n\">Weld length m</th><th class=\"n\">Surface m&sup2;</th>")
          .Append(paints ? "<th class=\"n\">Paint litres</th>" : "")
          .Append(hours ? "<th class=\"n\">Hours</th>" : "").Append("</tr>");
        // The proposed flag becomes a small "(proposed)" tag after the spool name instead of a
        // separate column.
        foreach (var s in data.Spools)
            sb.Append("<tr><td>").Append(Esc(s.Name)).Append(s.Proposed ? " <span class=\"small\">(proposed)</span>" : "").Append("</td><td class=\"n\">")
              .Append(s.Parts).Append("</td><td class=\"n\">").Append(N(s.WeightKg, "#,0.0")).Append("</td><td class=\"n\">").Append(s.CutPipes)
              .Append("</td><td class=\"n\">").Append(N(s.PipeLengthMm / 1000, "0.000")).Append("</td><td class=\"n\">").Append(s.Bends).Append("</td><td class=\"n\">")
              .Append(s.ShopWelds).Append("</td><td class=\"n\">").Append(s.FieldWelds).Append("</td><td class=\"n\">").Append(s.OtherJoints)
              .Append("</td><td class=\"n\">").Append(N(s.InchDiameter, "0.0")).Append("</td><td class=\"n\">").Append(N(s.WeldLengthMm / 1000, "0.00"))
              .Append("</td><td class=\"n\">").Append(N(s.SurfaceM2, "0.00")).Append("</td>")
              .Append(paints ? "<td class=\"n\">" + N(paint!.Litres(s.SurfaceM2), "0.0") + "</td>" : "")
              .Append(hours ? "<td class=\"n\">" + N(rates.Hours(s), "0.0") + "</td>" : "").Append("</tr>");
        // The total bends are summed from the cut piece list rather than from the spool rows.
        sb.Append("<tr class=\"total\"><td>Total</td><td class=\"n\">").Append(data.Spools.Sum(s => s.Parts)).Append("</td><td class=\"n\">").Append(N(data.TotalWeightKg, "#,0.0"))
          .Append("</td><td class=\"n\">").Append(data.TotalCutPipes).Append("</td><td class=\"n\">").Append(N(data.TotalPipeLengthMm / 1000, "0.000"))
          .Append("</td><td class=\"n\">").Append(data.CutPipes.Sum(p => p.Bends)).Append("</td><td class=\"n\">").Append(data.ShopWelds).Append("</td><td class=\"n\">").Append(data.FieldWelds).Append("</td><td class=\"n\">").Append(data.OtherJoints)
          .Append("</td><td class=\"n\">").Append(N(data.InchDiameter, "0.0")).Append("</td><td class=\"n\">").Append(N(data.WeldLengthMm / 1000, "0.00"))
          .Append("</td><td class=\"n\">").Append(N(data.TotalSurfaceM2, "0.00")).Append("</td>")
          .Append(paints ? "<td class=\"n\">" + N(paint!.Litres(data.TotalSurfaceM2), "0.0") + "</td>" : "")
          .Append(hours ? "<td class=\"n\">" + N(data.Hours(rates), "0.0") + "</td>" : "").Append("</tr></table>")
          .Append("<div class=\"small\">Surface is the outside of the pipe wall worked out from the size and the shape of each part (an estimate: flange faces, bolts, valve bodies and supports are not in it)")
          .Append(paints ? "; paint: " + N(paint!.Coats, "0.##") + " coat(s) at " + N(paint!.CoverageM2PerLitre, "0.##") + " m&sup2; per litre" : "").Append(".</div>")
          .Append(hours ? "<div class=\"small\">Hours: " + N(rates.PerCut, "0.##") + " h per pipe cut, " + N(rates.PerBend, "0.##") + " h per bend, " + N(rates.PerShopInch, "0.##")
            + " h per inch-dia of shop weld, " + N(rates.PerFieldInch, "0.##") + " h per inch-dia of field weld, " + N(rates.PerJoint, "0.##")
            + " h to fit up a joint" + (rates.PerSquareMetre > 0 ? ", " + N(rates.PerSquareMetre, "0.##") + " h per m&sup2; painted" : "") + ". A field weld between two spools is shared half and half.</div>" : "")
          .Append("<div class=\"small\">A field weld joins two spools and is counted once in the total, and in each of the two spools it joins. Inch-dia is the sum of the nominal diameters of the welds in inches; the weld length is π × the outside diameter.</div>");

        // The stock nesting section is added only when stock options are given and set.
        if (stock?.IsSet == true) sb.Append(StockNesting.HtmlSection(stock.Plan(data)));

        // Each spool gets its own section with a cut table and a joint table, each written only
        // when it has rows.
        foreach (var s in data.Spools)
        {
            sb.Append("<div class=\"spool\"><h3>").Append(Esc(s.Name)).Append("</h3>");
            var cut = data.CutPipes.Where(p => p.Spool == s.Name).ToList();
            if (cut.Count > 0)
            {
                sb.Append("<table><tr><th>Pipe to cut</th><th>Stock</th><th class=\"n\">OD mm</th><th class=\"n\">Wall mm</th><th class=\"n\">Length mm</th><th class=\"n\">Bends</th></tr>");
                foreach (var p in cut)
                    sb.Append("<tr><td>").Append(Esc(p.Part)).Append("</td><td>").Append(Esc(p.StockName)).Append("</td><td class=\"n\">")
                      .Append(p.OdMm != null ? N(p.OdMm.Value, "0.##") : "").Append("</td><td class=\"n\">")
                      .Append(p.ThicknessMm != null ? N(p.ThicknessMm.Value, "0.##") : "").Append("</td><td class=\"n\">").Append(N(p.LengthMm, "0.#")).Append("</td><td class=\"n\">")
                      .Append(p.Bends).Append("</td></tr>");
                sb.Append("</table>");
            }
            // The same per-spool joint selection that Build uses for the spool totals.
            var welds = data.Joints.Where(j => j.Involves(s.Name!)).ToList();
            if (welds.Count > 0)
            {
                sb.Append("<table><tr><th>Joint</th><th>Between</th><th>Where</th><th class=\"n\">DN mm</th><th class=\"n\">Inch-dia</th><th class=\"n\">Weld length mm</th></tr>");
                foreach (var j in welds)
                {
                    // For a joint between two different spools, this names the spool that is not
                    // the one being listed.
                    string other = j.SpoolA != null && j.SpoolB != null && j.SpoolA != j.SpoolB
                        ? " <span class=\"small\">(spool " + Esc((j.SpoolA == s.Name ? j.SpoolB : j.SpoolA)!) + ")</span>" : "";
                    sb.Append("<tr><td>").Append(Esc(JointName(j.EndType))).Append("</td><td>").Append(Esc(j.PartA)).Append(" / ").Append(Esc(j.PartB)).Append(other)
                      .Append("</td><td").Append(j.Field ? " class=\"field\">Field" : ">Shop").Append("</td><td class=\"n\">")
                      .Append(j.DiameterMm != null ? N(j.DiameterMm.Value, "0.##") : "").Append("</td><td class=\"n\">")
                      .Append(j.Welded ? N(j.InchDiameter, "0.##") : "").Append("</td><td class=\"n\">")
                      .Append(j.Welded ? N(j.WeldLengthMm, "0") : "").Append("</td></tr>");
                }
                sb.Append("</table>");
            }
            sb.Append("</div>");
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Formats with the invariant culture, e.g. 1234.5 with "#,0.0" gives "1,234.5" no matter what
    /// the machine's locale is.
    /// </summary>
    private static string N(double v, string format) => v.ToString(format, Inv);

    /// <summary>
    /// Quotes a field only when it contains a comma, quote or line break, doubling any inner
    /// quotes; for example a,"b" becomes "a,""b""".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// HTML-encodes text such as titles, names and part ids before it is written into the page.
    /// </summary>
    private static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s);
}
