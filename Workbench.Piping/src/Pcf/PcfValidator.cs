using System.Globalization;
using System.Text.RegularExpressions;

namespace Workbench.Piping.Pcf;

/// <summary>
/// Checks a PCF the way ISOGEN's reader sees it: the header keywords and their order, the keywords in column 1,
/// and the identifiers and points each component needs.
/// </summary>
public static class PcfValidator
{
    // The component keywords the PCF knows.
    private static readonly HashSet<string> Components = new()
    {
        "PIPE", "ELBOW", "BEND", "TEE", "REDUCER-CONCENTRIC", "REDUCER-ECCENTRIC", "FLANGE", "FLANGE-BLIND", "VALVE", "VALVE-3WAY",
        "COUPLING", "UNION", "CAP", "GASKET", "BOLT", "WELD", "TEE-STUB", "OLET", "INSTRUMENT", "FILTER", "MISC-COMPONENT",
        "END-POSITION-NULL", "END-CONNECTION-PIPELINE", "SUPPORT",
    };

    // The header keywords that must be present and come before PIPELINE-REFERENCE.
    private static readonly string[] HeaderBeforePipeline =
    {
        "ISOGEN-FILES", "UNITS-BORE", "UNITS-CO-ORDS", "UNITS-WEIGHT", "UNITS-BOLT-DIA", "UNITS-BOLT-LENGTH",
    };

    // Components that need a SKEY.
    private static readonly HashSet<string> NeedSkey = new()
    {
        "ELBOW", "BEND", "TEE", "REDUCER-CONCENTRIC", "REDUCER-ECCENTRIC", "FLANGE", "FLANGE-BLIND", "VALVE", "VALVE-3WAY", "COUPLING",
        "UNION", "CAP", "GASKET", "WELD", "TEE-STUB", "OLET", "INSTRUMENT", "FILTER",
    };

    // A two-letter component type and two alphanumerics for the ends, as in PT01, VG02, FO12.
    private static readonly Regex SkeyForm = new("^[A-Z]{2}[A-Z0-9]{2}$", RegexOptions.Compiled);

    // Weld keys: W followed by one to three letters, as in WW, WS, WF, WO.
    private static readonly Regex WeldSkeyForm = new(@"^W[A-Z]{1,3}$", RegexOptions.Compiled);

    // The number of END-POINT lines each of these component types takes.
    private static readonly Dictionary<string, int> Points = new()
    {
        ["PIPE"] = 2, ["ELBOW"] = 2, ["BEND"] = 2, ["TEE"] = 2, ["REDUCER-CONCENTRIC"] = 2, ["REDUCER-ECCENTRIC"] = 2,
        ["FLANGE"] = 2, ["VALVE"] = 2, ["COUPLING"] = 2, ["UNION"] = 2, ["GASKET"] = 2, ["WELD"] = 2, ["TEE-STUB"] = 2,
    };

    // Single-word markers that take no value.
    private static readonly HashSet<string> Flags = new()
    {
        "FABRICATION-ITEM", "ERECTION-ITEM", "CONTINUATION", "TAP-CONNECTION",
    };

    /// <summary>Everything ISOGEN's reader needs, as issues a user can act on. An empty list leaves ISOGEN nothing to object to.</summary>
    public static IReadOnlyList<PcfIssue> Validate(PcfDocument doc, bool isogenStyle = true)
    {
        // A row of -1 marks an issue that belongs to the whole file rather than to one record.
        var issues = new List<PcfIssue>();
        void Error(int r, string keyword, string message) => issues.Add(new PcfIssue(PcfSeverity.Error, r, keyword, message));
        void Warn(int r, string keyword, string message) => issues.Add(new PcfIssue(PcfSeverity.Warning, r, keyword, message));

        // This returns early because every later check reads Records[0] and would fail on an empty
        // list.
        if (doc.Records.Count == 0)
        {
            Error(-1, "", "The file is empty");
            return issues;
        }

        // ISOGEN's reader checks the first keyword of the file before anything else.
        if (doc.Records[0].Keyword != "ISOGEN-FILES")
            Error(0, doc.Records[0].Keyword, "The first line must be ISOGEN-FILES");

        // ISOGEN reads the header keywords that come before the pipeline reference.
        int first = doc.Records.FindIndex(r => r.Keyword == "PIPELINE-REFERENCE");
        // When this is missing, first stays -1 and the component loop below stops before it checks
        // anything.
        if (first < 0) Error(-1, "PIPELINE-REFERENCE", "There is no PIPELINE-REFERENCE");
        foreach (var keyword in HeaderBeforePipeline)
        {
            // FindIndex finds only the first occurrence, so the order check ignores a repeated
            // header keyword that appears later.
            int i = doc.Records.FindIndex(r => r.Keyword == keyword);
            if (i < 0) Error(-1, keyword, "Missing from the header");
            else if (first >= 0 && i > first) Error(i, keyword, "Must come before PIPELINE-REFERENCE");
        }

        // Only the first UNITS-BORE is checked here. A missing one has already been reported by
        // the header loop, so null is skipped.
        var bore = doc.Records.FirstOrDefault(r => r.Keyword == "UNITS-BORE")?.Value;
        if (bore != null && bore != "MM" && bore != "INCH" && bore != "INCH-SIXTEENTH")
            Error(-1, "UNITS-BORE", $"'{bore}' is not MM, INCH or INCH-SIXTEENTH");

        if (doc.Records.Count(r => r.Keyword == "PIPELINE-REFERENCE") > 1)
            Warn(-1, "PIPELINE-REFERENCE", "More than one pipeline in the file");

        // This loop covers every record, header ones included, because layout and character rules
        // apply to the whole file.
        for (int i = 0; i < doc.Records.Count; i++)
        {
            var rec = doc.Records[i];
            var head = rec.Head;

            // The keyword starts at the left margin, everything under it is indented.
            if (head.Indent.Length != 0) Error(i, rec.Keyword, "Header and component keywords start in column 1");

            foreach (var line in rec.AllLines())
            {
                if (line.Length > 1024) Error(i, rec.Keyword, "A line is longer than 1024 characters");
                // ISOGEN parses the file as ANSI, so text outside it arrives mangled.
                if (line.Any(c => c > '~' || c < ' ' && c != '\t')) Warn(i, rec.Keyword, "Text with characters outside plain ASCII (ISOGEN reads ANSI)");
            }

            // The stricter checks apply only when isogenStyle is set. With it off, these records
            // pass.
            if (isogenStyle)
            {
                // Identifiers other than the single-word markers must carry a value.
                foreach (var line in rec.Lines.Where(l => !l.IsBlank && l.Value.Trim().Length == 0 && !Flags.Contains(l.Keyword)))
                    Warn(i, rec.Keyword, $"{line.Keyword} has no value");
            }
        }

        // Everything below is about the components, which have no meaning before the first one.
        for (int i = first + 1; i < doc.Records.Count; i++)
        {
            var rec = doc.Records[i];
            string keyword = rec.Keyword;
            // With no PIPELINE-REFERENCE the loop would start at record 0 and treat the header as
            // components, so it stops here.
            if (first < 0) break;

            if (!Components.Contains(keyword))
            {
                Error(i, keyword, "Not a component keyword of the PCF");
                // An unknown keyword gets no further checks, so one bad record produces one error.
                continue;
            }

            if (NeedSkey.Contains(keyword))
            {
                string? skey = rec.Get("SKEY");
                // An empty SKEY counts as missing.
                if (string.IsNullOrEmpty(skey)) Error(i, keyword, "No SKEY");
                else if (keyword == "WELD")
                {
                    if (!WeldSkeyForm.IsMatch(skey)) Error(i, keyword, $"SKEY '{skey}' is not a weld key (WW shop, WS site, WF field fit, WO offshore)");
                }
                else if (!SkeyForm.IsMatch(skey)) Error(i, keyword, $"SKEY '{skey}' is not two letters for the part and two for the ends");
            }

            // The end points are materialised once because they are counted, enumerated and
            // indexed below.
            var ends = rec.EndPoints.ToList();
            // Types without an entry in Points, such as FLANGE-BLIND, CAP or OLET, are not held to
            // an end count.
            if (Points.TryGetValue(keyword, out int expected) && ends.Count != expected)
                Error(i, keyword, $"{ends.Count} END-POINT lines, {expected} needed");

            foreach (var point in ends)
            {
                if (!point.HasCoordinates)
                {
                    Error(i, keyword, "END-POINT without three numeric coordinates");
                    // Skipping here keeps an unparsed point from also being reported for its bore.
                    continue;
                }
                // Every end but a tee stub's needs a numeric bore.
                if (isogenStyle && keyword != "TEE-STUB" && point.Bore is null)
                    Error(i, keyword, "END-POINT without a numeric bore");
                // A unit written into the bore field, as in "50mm", is rejected. The unit comes
                // only from UNITS-BORE.
                if (isogenStyle && point.Rest.Contains("mm", StringComparison.OrdinalIgnoreCase))
                    Error(i, keyword, $"Bore '{point.Rest}' must be a number in the units of UNITS-BORE");
            }

            if (keyword is "ELBOW" or "BEND")
            {
                if (rec.CentrePoint is not { } c || !c.HasCoordinates) Error(i, keyword, "No CENTRE-POINT");
                string? angle = rec.Get("ANGLE");
                // ANGLE must be an integer in invariant culture. For example, 4500 is 45 degrees,
                // and "45.0" fails.
                if (isogenStyle && (angle == null || !int.TryParse(angle, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
                    Error(i, keyword, "ANGLE must be a whole number of hundredths of a degree (9000 is 90 degrees)");
            }
            if (keyword == "TEE")
            {
                if (rec.CentrePoint is not { } c || !c.HasCoordinates) Error(i, keyword, "No CENTRE-POINT");
                if (rec.BranchPoint is not { } b || !b.HasCoordinates) Error(i, keyword, "No BRANCH1-POINT");
            }
            if (keyword is "END-POSITION-NULL" or "END-CONNECTION-PIPELINE")
            {
                var co = PcfPoint.Parse(rec.Get("CO-ORDS") ?? "");
                if (!co.HasCoordinates) Error(i, keyword, "CO-ORDS without three numeric coordinates");
                if (keyword == "END-CONNECTION-PIPELINE" && string.IsNullOrEmpty(rec.Get("PIPELINE-REFERENCE"))) Error(i, keyword, "No PIPELINE-REFERENCE");
            }
            // Welds, tee stubs and the two end markers are exempt from ITEM-CODE.
            if (keyword is not ("WELD" or "TEE-STUB" or "END-POSITION-NULL" or "END-CONNECTION-PIPELINE") && string.IsNullOrEmpty(rec.Get("ITEM-CODE")))
                Error(i, keyword, "No ITEM-CODE");

            string? weight = rec.Get("WEIGHT");
            // Invariant culture means a comma decimal such as "12,5" is reported as not a number.
            if (weight != null && !double.TryParse(weight, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                Error(i, keyword, $"WEIGHT '{weight}' is not a number");

            // The tolerance is 1e-6 in file units, and the check runs only when both ends parsed.
            if (keyword is "PIPE" or "ELBOW" or "BEND" && ends.Count == 2 && ends.All(e => e.HasCoordinates)
                && ends[0].Point.DistanceTo(ends[1].Point) < 1e-6)
                Warn(i, keyword, "Both ends are at the same point");
        }
        return issues;
    }
}
