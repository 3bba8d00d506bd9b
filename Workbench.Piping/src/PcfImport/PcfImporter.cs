using System.Globalization;
using Workbench.Piping.Model;
using Workbench.Piping.Pcf;
using Workbench.Piping.Reading;

namespace Workbench.Piping.PcfImport;

/// <summary>
/// One component read from a PCF, in the file's units (mm). <see cref="Ends"/> are its END-POINTs
/// (for a part written without any, its centre and branch points); <see cref="EndTypes"/> the end
/// treatments, branch last; <see cref="Attributes"/> its BOMCOLUMN_Name_value attributes by name.
/// </summary>
public sealed record PcfPart(
    string Name, string Keyword, PipeKind Kind,
    IReadOnlyList<Vec3> Ends, IReadOnlyList<double?> EndBores, IReadOnlyList<string> EndTypes,
    Vec3? Centre, Vec3? Branch, double? BranchBore,
    string Description, string ItemCode, string Pipeline, string Spec, string Skey,
    double? WeightKg, Vec3? Cg, double? ThicknessMm,
    IReadOnlyDictionary<string, string> Attributes);

/// <summary>What a PCF held: its parts, what was left out and why, and its (first) pipeline.</summary>
public sealed record PcfImportResult(List<PcfPart> Parts, List<string> Issues, Dictionary<string, int> Skipped, string Pipeline);

/// <summary>Reads the components of a PCF document into parts.</summary>
public static class PcfImporter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly Dictionary<string, PipeKind> Kinds = new()
    {
        ["PIPE"] = PipeKind.Pipe, ["ELBOW"] = PipeKind.Elbow, ["BEND"] = PipeKind.Elbow, ["TEE"] = PipeKind.Tee,
        ["REDUCER-CONCENTRIC"] = PipeKind.Reducer, ["REDUCER-ECCENTRIC"] = PipeKind.Reducer,
        ["FLANGE"] = PipeKind.Flange, ["FLANGE-BLIND"] = PipeKind.Flange,
        ["VALVE"] = PipeKind.Valve, ["VALVE-3WAY"] = PipeKind.Valve, ["VALVE-ANGLE"] = PipeKind.Valve,
        ["COUPLING"] = PipeKind.Coupling, ["UNION"] = PipeKind.Union, ["GASKET"] = PipeKind.Other,
        ["OLET"] = PipeKind.Equipment, ["CAP"] = PipeKind.Equipment, ["INSTRUMENT"] = PipeKind.Equipment,
        ["FILTER"] = PipeKind.Equipment, ["MISC-COMPONENT"] = PipeKind.Equipment,
    };

    /// <summary>Components with no body of their own: counted in Skipped, not imported.</summary>
    private static readonly HashSet<string> NoVolume = ["WELD", "SUPPORT", "BOLT", "TEE-STUB"];

    public static PcfImportResult Import(PcfDocument doc)
    {
        var parts = new List<PcfPart>();
        var issues = new List<string>();
        var skipped = new Dictionary<string, int>();
        string? first = null;
        string pipeline = "", spec = "";
        for (int i = 0; i < doc.Records.Count; i++)
        {
            var r = doc.Records[i];
            if (r.Keyword == "PIPELINE-REFERENCE")
            {
                pipeline = r.Value;
                first ??= pipeline;
                spec = r.Get("PIPING-SPEC") ?? "";
                continue;
            }
            // The header comes before the first pipeline, and the end markers are no parts.
            if (first is null || r.Keyword is "END-POSITION-NULL" or "END-CONNECTION-PIPELINE") continue;
            if (NoVolume.Contains(r.Keyword))
            {
                skipped[r.Keyword + "S"] = skipped.GetValueOrDefault(r.Keyword + "S") + 1;
                continue;
            }
            if (!Kinds.TryGetValue(r.Keyword, out var kind))
            {
                issues.Add($"Record {i} ({r.Keyword}) is not a component this import knows, so it was left out");
                continue;
            }

            var ends = r.EndPoints.Where(e => e.HasCoordinates).ToList();
            PcfPoint? branch = r.BranchPoint is { HasCoordinates: true } b ? b : null;
            Vec3? centre = r.CentrePoint is { HasCoordinates: true } c ? c.Point : null;
            var at = ends.Select(e => e.Point).ToList();
            if (at.Count == 0) at.AddRange(new[] { centre, branch?.Point }.OfType<Vec3>());
            string name = (pipeline.Length > 0 ? pipeline : "PCF") + "-" + (parts.Count + 1).ToString(Inv);
            if (at.Count == 0)
            {
                issues.Add($"Record {i} ({r.Keyword}) has no position, so it was left out");
                continue;
            }

            var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in r.Lines.Where(l => l.Keyword.StartsWith("COMPONENT-ATTRIBUTE", StringComparison.Ordinal)))
            {
                var v = line.Value.Trim();
                int cut = v.StartsWith("BOMCOLUMN_", StringComparison.Ordinal) ? v.IndexOf('_', 10) : -1;
                if (cut > 10 && cut < v.Length - 1) attributes[v[10..cut]] = v[(cut + 1)..];
            }
            double? Attr(string key) => Num(attributes.GetValueOrDefault(key));
            Vec3? cg = Attr("CGx") is { } x && Attr("CGy") is { } y && Attr("CGz") is { } z && (x, y, z) != (0, 0, 0)
                ? new Vec3(x, y, z) : null;
            // BOMCOLUMN_Weight1 is the part's weight in grams; a PIPE's WEIGHT is per metre.
            double? weight = Attr("Weight1") is > 0 and var g ? g / 1000
                : Num(r.Get("WEIGHT")) * (kind == PipeKind.Pipe && at.Count > 1 ? at[0].DistanceTo(at[1]) / 1000 : 1);

            parts.Add(new PcfPart(name, r.Keyword, kind, at, ends.Select(e => e.Bore).ToList(),
                ends.Concat(branch is { } bp ? [bp] : []).Select(e => Treatment(e.Rest)).ToList(),
                centre, branch?.Point, branch?.Bore,
                r.Get("ITEM-DESCRIPTION") ?? "", r.Get("ITEM-CODE") ?? "", pipeline, r.Get("PIPING-SPEC") ?? spec, r.Get("SKEY") ?? "",
                weight, cg, ValueParser.Millimetres(attributes.GetValueOrDefault("WallThickness")), attributes));
        }
        return new PcfImportResult(parts, issues, skipped, first ?? "");
    }

    private static double? Num(string? s) => double.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : null;

    /// <summary>The end code after the bore, as the end treatment the builder reads back.</summary>
    private static string Treatment(string rest) =>
        rest.Split(' ').LastOrDefault(t => t.Length > 0 && t.All(char.IsLetter)) switch
        {
            "FL" => "FLANGED",
            "SC" => "SCREWED",
            "CP" => "COMPRESSION",
            "GL" => "GLUED",
            { } code => code,
            null => "",
        };
}
