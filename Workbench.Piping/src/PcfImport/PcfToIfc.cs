/*
 * Converts a parsed PCF export into IFC element specs and writes them to an .ifc file. Convert
 * reads the file, and Prepare runs PcfImporter.Import and then Elements. Elements builds geometry
 * for each part with PartGeometry.Build, drops parts that have no shape and gets the attribute
 * list for each remaining part from Properties. Warnings from the importer, from geometry building
 * and from classification all go into one issues list that is passed down to each step. Convert
 * writes nothing when no element has a shape; otherwise it picks an output path and names the
 * model after the pipeline or the file stem.
 */
using System.Globalization;
using Workbench.Piping.Building;
using Workbench.Piping.Model;
using Workbench.Piping.Pcf;
using Workbench.Piping.Reading;

namespace Workbench.Piping.PcfImport;

/// <summary>One element for the IFC: its name, its shapes and the attributes that go with it.</summary>
public sealed record IfcElementSpec(string Name, IReadOnlyList<PipeMesh> Meshes,
    IReadOnlyList<(string Name, string Value)> Properties);

/// <summary>The outcome of one conversion and where the file went.</summary>
public sealed class PcfToIfcResult
{
    public string PcfPath { get; init; } = "";
    public string IfcPath { get; set; } = "";
    public int Parts { get; set; }
    /// <summary>
    /// Counts of parts left out for having no volume, keyed by kind name. Convert assigns the
    /// importer's dictionary here, so both names refer to the same object.
    /// </summary>
    public Dictionary<string, int> Skipped { get; set; } = new();
    public List<string> Issues { get; } = new();

    /// <summary>
    /// Example: Parts 5, Skipped {"Flange": 2} and one issue give "5 part(s), 2 flange without
    /// volume left out; 1 warning(s)".
    /// </summary>
    public string Summary =>
        Parts + " part(s)" +
        (Skipped.Count > 0 ? ", " + string.Join(", ", Skipped.Select(
            k => k.Value + " " + k.Key.ToLowerInvariant())) + " without volume left out" : "") +
        (Issues.Count > 0 ? "; " + Issues.Count + " warning(s)" : "");
}

/// <summary>
/// Turns a PCF export into an IFC file: each part with a shape becomes an element
/// carrying the attributes the importer reads.
/// </summary>
public static class PcfToIfc
{
    /// <summary>
    /// MadeByThisImport looks for this exact text near the start of an existing .ifc before
    /// treating it as replaceable. Changing it means earlier outputs are no longer recognised and
    /// the next run writes a " (n)" file instead.
    /// </summary>
    public const string ApplicationName = "Workbench PCF import";

    /// <summary>
    /// Shapes and attributes for one export, for the viewer and the IFC
    /// writer alike.
    /// </summary>
    public static (List<IfcElementSpec> Elements, PcfImportResult Import, List<string> Issues) Prepare(
        PcfDocument doc, string sourceName)
    {
        var import = PcfImporter.Import(doc);
        // The importer's issues are copied into a new list, so warnings added later by geometry
        // and classification do not change import.Issues.
        var issues = new List<string>(import.Issues);
        return (Elements(import.Parts, sourceName, issues), import, issues);
    }

    /// <summary>Shapes and attributes for parts already imported.</summary>
    public static List<IfcElementSpec> Prepare(
        IEnumerable<PcfPart> parts, string sourceName, List<string> issues) =>
        Elements(parts, sourceName, issues);

    static List<IfcElementSpec> Elements(IEnumerable<PcfPart> parts, string sourceName, List<string> issues)
    {
        var list = new List<IfcElementSpec>();
        foreach (var p in parts)
        {
            var shape = PartGeometry.Build(p, out var reason);
            // A reason can come back even when a shape was built, so the warning is kept either
            // way. A null shape skips the part, and it is then not counted in Parts.
            if (reason is not null) issues.Add(reason);
            if (shape == null) continue;
            list.Add(new IfcElementSpec(p.Name, shape.Meshes, Properties(p, shape, sourceName, issues)));
        }
        return list;
    }

    /// <summary>Read a .pcf, write the .ifc beside it, report what happened.</summary>
    public static PcfToIfcResult Convert(string pcfPath, string? ifcPath = null)
    {
        var (elements, import, issues) = Prepare(
            PcfDocument.Parse(File.ReadAllText(pcfPath)), Path.GetFileName(pcfPath));
        var result = new PcfToIfcResult
        {
            PcfPath = pcfPath,
            Parts = elements.Count,
            Skipped = import.Skipped,
        };
        result.Issues.AddRange(issues);

        // With no elements, IfcPath stays empty and the message is added as an issue rather than
        // thrown.
        if (elements.Count == 0)
        {
            result.Issues.Add("Nothing in " + Path.GetFileName(pcfPath)
                + " has a shape, so no IFC was written.");
            return result;
        }

        // A caller-supplied path is used as given, with no existence check.
        var output = ifcPath ?? FreeIfcPath(pcfPath);
        PcfIfcWriter.Write(output, string.IsNullOrEmpty(import.Pipeline)
            ? Path.GetFileNameWithoutExtension(pcfPath)
            : import.Pipeline, elements);
        result.IfcPath = output;
        return result;
    }

    /// <summary>
    /// The next free name for the .ifc beside the .pcf; one this import wrote
    /// before counts as free.
    /// </summary>
    public static string FreeIfcPath(string pcfPath)
    {
        // GetFullPath makes a bare file name resolve against the current directory, so the
        // directory is never empty.
        var dir = Path.GetDirectoryName(Path.GetFullPath(pcfPath)) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(pcfPath);
        var path = Path.Combine(dir, stem + ".ifc");
        // Example: if "line.ifc" exists and was written by another program, and "line (2).ifc"
        // does not exist, the result is "line (2).ifc". If "line.ifc" came from this import, it is
        // returned at once and overwritten.
        for (var n = 2; File.Exists(path) && !MadeByThisImport(path); n++)
            path = Path.Combine(dir, $"{stem} ({n}).ifc");
        return path;
    }

    /// <summary>
    /// Whether an existing .ifc is one of this import's own earlier answers, so a
    /// second run replaces it instead of being filed alongside it as " (2)".
    /// </summary>
    static bool MadeByThisImport(string path)
    {
        try
        {
            using var reader = new StreamReader(path);
            var buffer = new char[2048];
            // One Read call returns at most 2048 characters and may return fewer, so the marker is
            // only found if it appears near the start of the file. Only IOException is mapped to
            // false.
            var read = reader.Read(buffer, 0, buffer.Length);
            return new string(buffer, 0, read).Contains(ApplicationName, StringComparison.Ordinal);
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Up to four decimals with trailing zeros dropped, in invariant culture: 3.14159 gives
    /// "3.1416" and 12.5 gives "12.5".
    /// </summary>
    static string Fmt(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    static string Point(Vec3 p) =>
        "x=" + p.X.ToString("0.0000", CultureInfo.InvariantCulture) + ", y="
             + p.Y.ToString("0.0000", CultureInfo.InvariantCulture) + ", z="
             + p.Z.ToString("0.0000", CultureInfo.InvariantCulture);

    /// <summary>
    /// What the export carried about a part, under the names the importer
    /// already reads.
    /// </summary>
    static IReadOnlyList<(string Name, string Value)> Properties(
        PcfPart p, PartShape shape, string source, List<string> issues)
    {
        var list = new List<(string Name, string Value)>();
        void Add(string name, string value)
        {
            // Blank values are skipped, so missing export fields are absent from the list rather
            // than present with an empty value.
            if (!string.IsNullOrWhiteSpace(value)) list.Add((name, value));
        }

        Add("Part Name", p.Name);
        Add("Description", p.Description);
        Add("Item Code", p.ItemCode);
        Add("Spool Name", p.Pipeline);
        // This value is never blank, so the list is never empty and the Insert at index 1 below is
        // always valid.
        Add("NoSpool", "No");
        Add("PCF Keyword", p.Keyword);
        Add("PCF File", source);
        Add("Pipeline Reference", p.Pipeline);
        Add("Piping Spec", p.Spec);
        Add("Skey", p.Skey);
        if (p.WeightKg is double kg) Add("Dry Weight", Fmt(kg) + "kg");
        // The export's own centre of gravity takes precedence over the one computed from the
        // shape.
        Add("CG Point", Point(p.Cg ?? shape.Cg));
        // A reducer with a second diameter gets a range, for example 114.3 and 88.9 give
        // "114.3-88.9".
        Add("OD", p.Kind == PipeKind.Reducer && shape.Od2Mm is double od ? Fmt(shape.OdMm) + "-" + Fmt(od) : Fmt(shape.OdMm));
        if (p.ThicknessMm is double t) Add("Thickness", Fmt(t));
        Add("Length", Fmt(shape.LengthMm) + "mm");
        if (p.Attributes.TryGetValue("Material", out var mat)) Add("Material", mat);
        if (p.Attributes.TryGetValue("Finishes", out var fin)) Add("Finishes", fin);

        var a = p.Ends[0];
        // Ends[0] must exist. A part with a single end uses that point as both start and end.
        var b = p.Ends.Count > 1 ? p.Ends[1] : p.Ends[0];
        switch (p.Kind)
        {
            case PipeKind.Tee:
                // The third end falls back from the branch point to the centre and then to the
                // first end.
                var ends = new[] { a, b, p.Branch ?? p.Centre ?? a };
                for (int e = 0; e < 3; e++)
                {
                    Add($"End {e + 1} Point X", Fmt(ends[e].X));
                    Add($"End {e + 1} Point Y", Fmt(ends[e].Y));
                    Add($"End {e + 1} Point Z", Fmt(ends[e].Z));
                    Add($"End {e + 1} Nominal Size",
                        e < 2 ? EndBore(e) : (p.BranchBore is double bb ? Fmt(bb) + " mm" : EndBore(0)));
                    Add($"End {e + 1} End Treatment", EndType(e));
                }
                break;
            // Only equipment with the OLET keyword takes this branch; other equipment falls
            // through to default.
            case PipeKind.Equipment when p.Keyword == "OLET":
            case PipeKind.Coupling:
            case PipeKind.Union:
                // An OLET, imported as equipment, runs from its centre to its branch rather than
                // between its two end points.
                var isOlet = p.Keyword == "OLET";
                var first = isOlet ? p.Centre ?? a : a;
                var second = isOlet ? p.Branch ?? b : b;
                Add("Pipe End 1 Point", Point(first));
                Add("Pipe End 2 Point", Point(second));
                Add("End 1 Nominal Size", EndBore(0));
                Add("End 2 Nominal Size", EndBore(1));
                Add("Pipe End 1 End Treatment", EndType(0));
                Add("Pipe End 2 End Treatment", EndType(1));
                break;
            default:
                Add("Start Point X", Fmt(a.X)); Add("Start Point Y", Fmt(a.Y)); Add("Start Point Z", Fmt(a.Z));
                Add("End Point X", Fmt(b.X)); Add("End Point Y", Fmt(b.Y)); Add("End Point Z", Fmt(b.Z));
                Add("End 1 Nominal Size", EndBore(0));
                Add("End 2 Nominal Size", EndBore(1));
                Add("End 1 End Treatment", EndType(0));
                Add("End 2 End Treatment", EndType(1));
                break;
        }
        // Radius and angle are written only when the shape gives both values.
        if (p.Kind == PipeKind.Elbow && shape.RadiusMm is double rad && shape.AngleDeg is double ang)
        {
            Add("Radius", Fmt(rad) + "mm");
            Add("Angle", Fmt(ang));
        }

        // The stock name falls back from description to item code to keyword.
        var stock = !string.IsNullOrWhiteSpace(p.Description) ? p.Description
            : !string.IsNullOrWhiteSpace(p.ItemCode) ? p.ItemCode : p.Keyword;
        var hint = p.Kind switch
        {
            PipeKind.Pipe => "PIPE",
            PipeKind.Flange => "FLANGE",
            PipeKind.Reducer => "REDUCER",
            PipeKind.Coupling => "COUPLING",
            PipeKind.Union => "UNION",
            PipeKind.Valve => "VALVE",
            _ => ""
        };
        var bag = Bag(list, stock);
        // Example: a pipe described as "SMLS 4in" that the classifier reads as Unknown becomes
        // "PIPE SMLS 4in" and is checked again. If that is still ambiguous, the prefixed name is
        // kept and a warning is added.
        if (hint.Length > 0 && Ambiguous(bag))
        {
            stock = hint + " " + stock;
            bag = Bag(list, stock);
            if (Ambiguous(bag)) issues.Add(p.Name + " could not be classified as a " + hint.ToLowerInvariant());
        }
        // Stock Name goes second, right after Part Name when a part name exists. Bag appends it at
        // the end only for the classifier check.
        list.Insert(1, ("Stock Name", stock));
        return list;

        static PropertyBag Bag(List<(string Name, string Value)> list, string stock)
        {
            var bag = new PropertyBag(0, null, null);
            foreach (var (name, value) in list) bag.Add(name, value);
            bag.Add("Stock Name", stock);
            return bag;
        }
        // Returns an empty string when the index is past the list or the bore is null, so Add
        // drops the attribute.
        string EndBore(int i) => i < p.EndBores.Count && p.EndBores[i] is double d ? Fmt(d) + " mm" : "";
        string EndType(int i) => i < p.EndTypes.Count ? p.EndTypes[i] : "";
        // Whether the classifier cannot tell what the part is, or does not see
        // a valve where the export has one.
        bool Ambiguous(PropertyBag b)
        {
            var kind = ComponentClassifier.Explain(b).Kind;
            // A part exported as a valve also counts as ambiguous when the classifier sees any
            // other kind.
            return kind == PipeKind.Unknown || p.Kind == PipeKind.Valve && kind != PipeKind.Valve;
        }
    }
}
