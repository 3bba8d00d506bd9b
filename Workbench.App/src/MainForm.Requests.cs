/*
 * Turns JSON commands from the workspace into typed request objects nested in MainForm, and
 * declares plain containers for PCF export and weight results. IsoRequest.From walks one generate
 * command. Most values are read only when the property exists with the expected JSON kind;
 * otherwise the field initialiser's default stays. ReadEditSet fills one Sheets.EditSet and is
 * called once for the shared "all" set and once per spool. PcfSettings.From reads the export
 * header strings, and ToOptions turns them into Isogen PcfOptions. PcfExportResult and
 * WeightsComputation only carry data and hold no logic here.
 */
using System;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using ACadSharp;
using ACadSharp.IO;
using Workbench.Core;
using Workbench.Core.Weights;
using Workbench.Drawing;
using Workbench.Drawing.Sheets;
using Workbench.Piping.Dxf;
using Workbench.Piping.Isometric;
using Workbench.Piping.Model;
using Workbench.Piping.Pcf;
using Sheets = Workbench.Drawing.Sheets;
using Isometric = Workbench.Piping.Isometric;

using System.Linq;

namespace Workbench.App
{
    public partial class MainForm : Form
    {
        /// <summary>Generate command as sent by the workspace.</summary>
        internal sealed partial class IsoRequest
        {
            /// <summary>
            /// These defaults are what a command gets when it omits the key or sends a non-string,
            /// because From passes the same values as its fallbacks.
            /// </summary>
            public string Model = "", Spool = "", Template = "Standard",
                          View = "best", Mode = "Schematic", Scope = "all";
            /// <summary>
            /// Keyed by the property names under "overrides", compared ordinally and so
            /// case-sensitively. Every such property gets an entry, even when its view and mode
            /// fail to parse.
            /// </summary>
            public Dictionary<string, Isometric.IsoOverrides> Overrides = new Dictionary<string, Isometric.IsoOverrides>(StringComparer.Ordinal);
            /// <summary>
            /// Only spools whose override entry carries an "opts" object appear here. A missing key
            /// means no per-spool options at all, not options that are all null.
            /// </summary>
            public Dictionary<string, SpoolOptions> Options =
                new Dictionary<string, SpoolOptions>(
                    StringComparer.Ordinal);
            /// <summary>
            /// Replaced as a whole when the payload has a "project" object; otherwise stays an
            /// empty SheetProject.
            /// </summary>
            public SheetProject Project = new SheetProject();
            /// <summary>
            /// Key is OverrideKey(model, spool) + ViewSeparator + view, built in From. A later
            /// picture with the same key replaces an earlier one.
            /// </summary>
            public Dictionary<string, Sheets.View3D> Pictures =
                new Dictionary<string, Sheets.View3D>(
                    StringComparer.Ordinal);
            /// <summary>
            /// Stays true unless the payload's top-level "slopes" is a JSON boolean.
            /// </summary>
            public bool Slopes = true;
            /// <summary>Ship reference lines (frames, longitudinals,
            /// decks, zones) read from the payload's <c>refs</c> section.</summary>
            public ShipReferences References = ShipReferences.Empty;
            /// <summary>
            /// Holds the shared "all" edit set plus per-spool sets. From only stores per-spool sets
            /// that turned out non-empty.
            /// </summary>
            public Sheets.SheetEdits Edits = new Sheets.SheetEdits();
            /// <summary>
            /// Holds the raw "view" string of each override entry when it is non-empty, whether or
            /// not it parsed as an IsoView.
            /// </summary>
            public Dictionary<string, string> ViewChoices = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Balloons, WeldNumbers and Dimensions default to on and change only when the matching
            /// top-level key is a JSON true or false.
            /// </summary>
            public bool Balloons = true;
            public bool WeldNumbers = true;
            public bool Dimensions = true;

            /// <summary>The free texts and edited default dimensions,
            /// read from the payload's <c>edits</c> section.</summary>
            private static void ReadEditSet(JsonElement e,
                Sheets.EditSet into)
            {
                // Any non-object, including a missing or null "all" section passed by From, leaves
                // the set untouched.
                if (e.ValueKind != JsonValueKind.Object) return;
                // Only string values are kept; a number or null under a field name is dropped
                // silently.
                JsonElement fs;
                if (e.TryGetProperty("fields", out fs)
                    && fs.ValueKind == JsonValueKind.Object)
                    foreach (var p in fs.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.String)
                            into.Fields[p.Name] = p.Value.GetString();
                // Labels, dimensions and balloons share one shape: a name mapped to an array of
                // exactly two numbers. For example, "w1": [12.5, 40] becomes Pt(12.5, 40), while
                // [12.5] or ["12", 40] is skipped.
                JsonElement ls;
                if (e.TryGetProperty("labels", out ls)
                    && ls.ValueKind == JsonValueKind.Object)
                    foreach (var p in ls.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Array
                            && p.Value.GetArrayLength() == 2
                            && p.Value[0].ValueKind == JsonValueKind.Number
                            && p.Value[1].ValueKind == JsonValueKind.Number)
                            into.Labels[p.Name] = new Pt(
                                p.Value[0].GetDouble(), p.Value[1].GetDouble());
                JsonElement ds;
                if (e.TryGetProperty("dimensions", out ds)
                    && ds.ValueKind == JsonValueKind.Object)
                    foreach (var p in ds.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Array
                            && p.Value.GetArrayLength() == 2
                            && p.Value[0].ValueKind == JsonValueKind.Number
                            && p.Value[1].ValueKind == JsonValueKind.Number)
                            into.Dimensions[p.Name] = new Pt(
                                p.Value[0].GetDouble(), p.Value[1].GetDouble());
                JsonElement bs;
                if (e.TryGetProperty("balloons", out bs)
                    && bs.ValueKind == JsonValueKind.Object)
                    foreach (var p in bs.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Array
                            && p.Value.GetArrayLength() == 2
                            && p.Value[0].ValueKind == JsonValueKind.Number
                            && p.Value[1].ValueKind == JsonValueKind.Number)
                            into.Balloons[p.Name] = new Pt(
                                p.Value[0].GetDouble(), p.Value[1].GetDouble());
                // Free texts are an array rather than a keyed object, so entries are appended in
                // payload order instead of replacing by name.
                JsonElement ts;
                if (e.TryGetProperty("texts", out ts)
                    && ts.ValueKind == JsonValueKind.Array)
                    foreach (var it in ts.EnumerateArray())
                    {
                        // Reads a numeric property of the current text item, falling back when it
                        // is absent or not a number.
                        double N(string name, double fallback)
                        {
                            JsonElement p;
                            return it.TryGetProperty(name, out p)
                                && p.ValueKind == JsonValueKind.Number
                                    ? p.GetDouble() : fallback;
                        }
                        // Reads a string property of the current text item, or "" when absent or
                        // not a string; the id check below relies on that.
                        string S(string name)
                        {
                            JsonElement p;
                            return it.TryGetProperty(name, out p)
                                && p.ValueKind == JsonValueKind.String
                                    ? p.GetString() : "";
                        }
                        // A text without a usable id is skipped. Otherwise missing coordinates
                        // become 0 and a missing height becomes 3.5, so {"id":"t1"} yields
                        // FreeText("t1", "", 0, 0, 3.5).
                        string id = S("id");
                        if (id.Length > 0)
                            into.Texts.Add(new Sheets.FreeText(id, S("text"),
                                N("x", 0), N("y", 0), N("h", 3.5)));
                    }
            }

            /// <summary>
            /// Builds a request from the command object. Top-level scalars come first, then
            /// per-spool overrides, references and flags, then pictures, edits, the fit lock and
            /// the project block. Each section is independent, so leaving one out keeps that part
            /// at its default.
            /// </summary>
            public static IsoRequest From(JsonElement e)
            {
                // Returns the fallback for a non-object source, a missing property or a non-string
                // value. It is static so it can be reused on nested elements such as override
                // entries, refs and project.
                static string Str(JsonElement src, string name, string fallback = "")
                {
                    JsonElement a;
                    return src.ValueKind == JsonValueKind.Object
                        && src.TryGetProperty(name, out a)
                        && a.ValueKind == JsonValueKind.String
                            ? a.GetString() : fallback;
                }
                var r = new IsoRequest
                {
                    Model = Str(e, "model", ""), Spool = Str(e, "spool", ""),
                    Template = Str(e, "template", "Standard"), View = Str(e, "view", "best"),
                    Mode = Str(e, "mode", "Schematic"), Scope = Str(e, "scope", "all"),
                };
                JsonElement o;
                if (e.TryGetProperty("overrides", out o) && o.ValueKind == JsonValueKind.Object)
                    foreach (var p in o.EnumerateObject())
                    {
                        // View and mode are parsed case-insensitively into the enums; an empty or
                        // unknown string leaves that override member at its own default.
                        var ov = new Isometric.IsoOverrides();
                        if (Enum.TryParse(
                                Str(p.Value, "view", ""), true, out Isometric.IsoView v)) ov.View = v;
                        if (Enum.TryParse(
                                Str(p.Value, "mode", ""), true, out Isometric.IsoMode m)) ov.Mode = m;
                        JsonElement fs;
                        // Run factors keep only numeric values, keyed by their property name.
                        if (p.Value.TryGetProperty("runFactors", out fs) && fs.ValueKind == JsonValueKind.Object)
                            foreach (var q in fs.EnumerateObject())
                                if (q.Value.ValueKind == JsonValueKind.Number) ov.RunFactors[q.Name] = q.Value.GetDouble();
                        r.Overrides[p.Name] = ov;

                        // Declared before B so the local function can capture it. B is only
                        // invoked inside the initializer, after the TryGetProperty below has
                        // assigned opts and confirmed it is an object.
                        JsonElement opts;
                        // Yields null unless the property is a JSON true or false. That null is
                        // what lets an untouched option keep following the global button.
                        bool? B(string name) =>
                            opts.TryGetProperty(name, out _)
                                && (opts.GetProperty(name).ValueKind == JsonValueKind.True
                                    || opts.GetProperty(name).ValueKind == JsonValueKind.False)
                                ? opts.GetProperty(name).GetBoolean() : (bool?)null;
                        if (p.Value.TryGetProperty("opts", out opts)
                            && opts.ValueKind == JsonValueKind.Object)
                            r.Options[p.Name] = new SpoolOptions
                            {
                                Balloons = B("balloons"),
                                WeldNumbers = B("weldNumbers"),
                                Dimensions = B("dimensions"),
                                EndPositions = B("endPositions"),
                                Slopes = B("slopes"),
                                Picture3d = B("pic3d"),
                                Corner = Enum.TryParse(Str(opts, "corner", ""), true,
                                    out Sheets.Corner oc) ? oc : (Sheets.Corner?)null,
                                Offset = ReadPair(opts, "offset"),
                            };
                        // Stored separately from Overrides.View, so a name that is not an IsoView
                        // member still reaches ViewChoices.
                        string vc = Str(p.Value, "view", "");
                        if (vc.Length > 0) r.ViewChoices[p.Name] = vc;
                    }
                // A refs object is handed to ShipReferences.FromCsv as four strings, with any
                // missing or non-string one passed as "". Without refs the request keeps
                // ShipReferences.Empty.
                JsonElement rf;
                if (e.TryGetProperty("refs", out rf) && rf.ValueKind == JsonValueKind.Object)
                    r.References = ShipReferences.FromCsv(Str(rf, "frames", ""), Str(rf, "longitudinals", ""), Str(rf, "decks", ""), Str(rf, "zones", ""));
                // The top-level flags below accept only JSON booleans; a string such as "false" is
                // ignored rather than treated as off.
                if (e.TryGetProperty("slopes", out var sl)
                    && (sl.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    r.Slopes = sl.GetBoolean();
                if (e.TryGetProperty("grayscale", out var gs)
                    && (gs.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    r.Grayscale = gs.GetBoolean();
                if (e.TryGetProperty("blackLines", out var bl)
                    && (bl.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    r.BlackLines = bl.GetBoolean();
                // ReadPair returns a value with HasValue, so DrawingOffset is assigned only when a
                // pair was actually read.
                var off = ReadPair(e, "drawingOffset");
                if (off.HasValue) r.DrawingOffset = off.Value;
                if (e.TryGetProperty("seq", out var sq)
                    && sq.ValueKind == JsonValueKind.Number)
                    r.Seq = sq.GetInt64();
                if (e.TryGetProperty("balloons", out var bo)
                    && (bo.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    r.Balloons = bo.GetBoolean();
                if (e.TryGetProperty("weldNumbers", out var wn)
                    && (wn.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    r.WeldNumbers = wn.GetBoolean();
                if (e.TryGetProperty("dimensions", out var dm)
                    && (dm.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    r.Dimensions = dm.GetBoolean();
                if (e.TryGetProperty("endPositions", out var ep)
                    && (ep.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    r.EndPositions = ep.GetBoolean();
                // Pictures are embedded as OLE objects unless the payload
                // asks for a file link.
                r.PictureMode = Str(e, "picture", "ole") == "file"
                    ? DxfPictureMode.FileBeside : DxfPictureMode.EmbeddedOle;
                // The corner is resolved once, before the loop, and applied to every captured
                // picture; an absent or unknown name gives TopRight.
                var c3 = Enum.TryParse(Str(e, "corner3d", ""), true,
                    out Sheets.Corner rc) ? rc : Sheets.Corner.TopRight;
                // Pictures captured from the 3D view arrive as data URLs,
                // keyed by model, spool and view.
                if (e.TryGetProperty("views3d", out var vs)
                    && vs.ValueKind == JsonValueKind.Array)
                    foreach (var v in vs.EnumerateArray())
                    {
                        // A usable entry must start with "data:" and contain a comma. Anything
                        // else, including a missing "data", is skipped.
                        string data = Str(v, "data", "");
                        int comma = data.IndexOf(',');
                        if (comma < 0 || !data.StartsWith("data:", StringComparison.Ordinal))
                            continue;
                        // The format is the text between "data:" and the first semicolon. For
                        // "data:image/png;base64,..." IndexOf(';') is 14, so Substring(5, 9) gives
                        // "image/png". Without a semicolon the length clamps to 0 and the format
                        // is "".
                        string format = data.Substring(5,
                            Math.Max(data.IndexOf(';') - 5, 0));
                        byte[] bytes;
                        // Everything after the first comma is decoded as base64; text that is not
                        // valid base64 drops only this picture.
                        try { bytes = Convert.FromBase64String(
                            data.Substring(comma + 1)); }
                        catch (FormatException) { continue; }
                        // Width and height default to 0 when absent or not numbers.
                        int w = v.TryGetProperty("w", out var wp)
                            && wp.ValueKind == JsonValueKind.Number ? wp.GetInt32() : 0;
                        int h = v.TryGetProperty("h", out var hp)
                            && hp.ValueKind == JsonValueKind.Number ? hp.GetInt32() : 0;
                        r.Pictures[OverrideKey(Str(v, "model", ""), Str(v, "spool", ""))
                            + ViewSeparator + Str(v, "view", "")] =
                            new Sheets.View3D(bytes, format, w, h, c3, 0);
                    }
                // Sheet edits for all spools and for single spools.
                JsonElement ed;
                // Edits are optional. "all" is read straight into the request's shared set, while
                // each spool gets a fresh set that is discarded if nothing in it was recognised.
                if (e.TryGetProperty("edits", out ed)
                    && ed.ValueKind == JsonValueKind.Object)
                {
                    JsonElement al;
                    if (ed.TryGetProperty("all", out al))
                        ReadEditSet(al, r.Edits.All);
                    JsonElement sps;
                    if (ed.TryGetProperty("spools", out sps)
                        && sps.ValueKind == JsonValueKind.Object)
                        foreach (var p in sps.EnumerateObject())
                        {
                            var set = new Sheets.EditSet();
                            ReadEditSet(p.Value, set);
                            if (!set.IsEmpty) r.Edits.Spools[p.Name] = set;
                        }
                }
                // Declared ahead of Num so Num can capture it. Num is only called after
                // TryGetProperty has filled lk and its kind was checked as an object.
                JsonElement lk;
                // Missing or non-numeric lock values read as 0.
                double Num(string name) => lk.TryGetProperty(name, out var p)
                    && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : 0;
                // A lock is created only for a positive scale. For {"scale":0.5,"fromX":10} the
                // result is FitLock(0.5, (10,0), (0,0)), because the absent coordinates read as 0.
                if (e.TryGetProperty("lock", out lk)
                    && lk.ValueKind == JsonValueKind.Object
                    && Num("scale") > 0)
                    r.Lock = new Sheets.FitLock(Num("scale"),
                        new Pt(Num("fromX"), Num("fromY")),
                        new Pt(Num("toX"), Num("toY")));
                // Title-block fields from the project settings, carried
                // on the request so the generated sheets use them.
                JsonElement pj;
                // Missing project keys become "". The payload key "pipingSpec" lands in the Spec
                // property.
                if (e.TryGetProperty("project", out pj)
                    && pj.ValueKind == JsonValueKind.Object)
                    r.Project = new SheetProject
                    {
                        Project = Str(pj, "project", ""), Client = Str(pj, "client", ""),
                        Owner = Str(pj, "owner", ""), ProjectNumber = Str(pj, "projectNumber", ""),
                        YardNumber = Str(pj, "yardNumber", ""),
                        Revision = Str(pj, "revision", ""), Date = Str(pj, "date", ""),
                        Drawn = Str(pj, "drawn", ""), Checked = Str(pj, "checked", ""),
                        Approved = Str(pj, "approved", ""), Company = Str(pj, "company", ""),
                        Spec = Str(pj, "pipingSpec", ""), SleeveNote = Str(pj, "sleeveNote", ""),
                    };
                // Keys that were never read, or came with the wrong kind, leave the initialiser
                // defaults in place.
                return r;
            }

            /// <summary>One spool's options from the workspace. Each
            /// field is optional, so an untouched option keeps the
            /// follows-the-button behaviour and a touched one is
            /// exactly what was chosen, unaffected by buttons clicked
            /// since.</summary>
            public sealed class SpoolOptions
            {
                /// <summary>
                /// Null means not set for this spool; true or false is the explicit choice.
                /// </summary>
                public bool? Balloons, WeldNumbers, Dimensions, EndPositions,
                    Slopes, Picture3d;
                public Sheets.Corner? Corner;
                public Pt? Offset;
            }
        }

        /// <summary>Settings behind an Isogen PCF export.</summary>
        internal sealed class PcfSettings
        {
            /// <summary>
            /// Default Isogen files list, repeated as the fallback in From and ToOptions.
            /// </summary>
            public string IsogenFiles = "ISOCONFIG.FLS";
            public string Project = "", Client = "", Owner = "",
                ProjectNumber = "", YardNumber = "", Revision = "",
                Date = "", PipingSpec = "";

            /// <summary>
            /// Only the files list is normalised: whitespace-only becomes the default and other
            /// values are trimmed, so " A.FLS " becomes "A.FLS". All other header fields pass
            /// through unchanged.
            /// </summary>
            public PcfOptions ToOptions() => PcfOptions.ForIsogen(new PcfHeader
            {
                // A blank files list falls back to the default; a PCF
                // still has to name one
                IsogenFiles = string.IsNullOrWhiteSpace(IsogenFiles)
                    ? "ISOCONFIG.FLS" : IsogenFiles.Trim(),
                Project = Project, Client = Client, Owner = Owner,
                ProjectNumber = ProjectNumber, YardNumber = YardNumber,
                Revision = Revision, Date = Date, PipingSpec = PipingSpec,
            });

            /// <summary>
            /// A non-object element gives every field its fallback, so the result matches new
            /// PcfSettings(). A present but blank "isogenFiles" is kept here and replaced only
            /// later in ToOptions.
            /// </summary>
            public static PcfSettings From(JsonElement e)
            {
                string Str(string n, string f = "")
                {
                    JsonElement a;
                    return e.ValueKind == JsonValueKind.Object
                        && e.TryGetProperty(n, out a)
                        && a.ValueKind == JsonValueKind.String
                            ? a.GetString() : f;
                }
                return new PcfSettings
                {
                    IsogenFiles = Str("isogenFiles", "ISOCONFIG.FLS"),
                    Project = Str("project"), Client = Str("client"),
                    Owner = Str("owner"), ProjectNumber = Str("projectNumber"),
                    YardNumber = Str("yardNumber"), Revision = Str("revision"),
                    Date = Str("date"), PipingSpec = Str("pipingSpec"),
                };
            }
        }

        /// <summary>What an export produced: the files written and
        /// any problems found.</summary>
        internal sealed class PcfExportResult
        {
            /// <summary>
            /// Starts empty. Folder and Message have no initialiser, so they stay null until set.
            /// </summary>
            public List<string> Written
                = new List<string>();
            /// <summary>
            /// Counters for files, errors and warnings, all starting at 0.
            /// </summary>
            public int Files, Errors, Warnings;
            public List<string> Problems
                = new List<string>();
            public string Folder, Message;
        }

        internal sealed class WeightsComputation
        {
            /// <summary>
            /// Left null until a computation assigns it.
            /// </summary>
            public WeightSummary Summary;
            /// <summary>
            /// One tuple per model: its key, the element count, how many of those carry a weight,
            /// the total in kilograms, and the two length units named Unit and Authored.
            /// </summary>
            public List<
                (string Key, int Elements, int WithWeight,
                 double Kg, LengthUnit Unit, LengthUnit Authored)> Models
                = new List<(string, int, int,
                    double, LengthUnit, LengthUnit)>();
            public List<WeightItem> Items
                = new List<WeightItem>();
            public List<EffectiveItem> Effective
                = new List<EffectiveItem>();
            public List<GroupResult> ByFile
                = new List<GroupResult>();
            public List<GroupResult> BySpool
                = new List<GroupResult>();
            public List<ConditionResult> Conditions
                = new List<ConditionResult>();
            /// <summary>
            /// Empty string rather than null, so callers can test Length without a null check.
            /// </summary>
            public string Notice = "";
        }
    }
}
