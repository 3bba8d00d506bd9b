/*
 * Drives the weights panel and its exports. RefreshWeightsAsync reads and caches the elements of
 * each visible model, runs ComputeWeights on the worker pool, and sends the result to the web view
 * as one JSON payload built by WeightsPayload and its helpers. The last result and the settings
 * document are kept in fields, and ExportWeightsAsync turns them into CSV or HTML files. The file
 * also holds the window lookup tables, the IsoRequest lookup helpers and small readers for JSON
 * message properties.
 */
using System.Text.Json;
using Workbench.Core.Documents;
using Workbench.Core.Review;
using Workbench.Core.Weights;
using Workbench.Drawing;
using Workbench.Drawing.Sheets;

namespace Workbench.App;

public partial class MainForm : Form
{
    /// <summary>
    /// Several window ids share one feature name; for example "cg", "cgfile" and "weight" all map
    /// to "weights".
    /// </summary>
    private static readonly Dictionary<string, string> WindowFeatures = new()
    {
        ["compare"] = "diff", ["collisions"] = "collisions", ["collisionlist"] = "collisions",
        ["weights"] = "weights", ["cg"] = "weights",
        ["cgfile"] = "weights", ["weight"] = "weights",
        ["spools"] = "piping", ["production"] = "piping", ["iso"] = "iso", ["sheet"] = "iso",
        ["refs"] = "iso", ["plot"] = "iso", ["cadio"] = "cad-import",
    };
    /// <summary>
    /// Each entry holds three strings: the window id, its title and a grouping such as "piping".
    /// </summary>
    private static readonly string[][] PanelWindows =
    [
        ["files", "Files", "windows"], ["objects", "Objects", "windows"], ["properties", "Properties", "windows"],
        ["views", "Views", "windows"], ["comments", "Comments", "windows"],
        ["compare", "Compare versions", "review"], ["weights", "Weights", "weights"],
        ["section", "Section view", "windows"], ["collisions", "Collisions", "review"],
        ["spools", "Spools", "piping"], ["iso", "Isometric", "piping"], ["sheet", "Edit sheet", "piping"],
        ["refs", "Ship references", "piping"], ["plot", "Plot style", "piping"],
        ["cg", "CG target and reports", "weights"],
        ["report", "Generate Report", "windows"], ["production", "Production report", "piping"],
        ["cadio", "Import / Export", "importexport"],
    ];
    /// <summary>
    /// Same three-string shape as PanelWindows.
    /// </summary>
    private static readonly string[][] PopupWindows =
    [
        ["filter", "Filter by properties", "windows"], ["weight", "Total by property", "weights"],
        ["collisionlist", "Collision list", "review"], ["cgfile", "CG and weight by file or spool", "weights"],
        ["history", "Measurement history", "windows"],
    ];
    /// <summary>
    /// These ids all appear in PanelWindows.
    /// </summary>
    private static readonly HashSet<string> DefaultOpen = ["files", "objects", "properties"];
    /// <summary>
    /// Pairs a reference id with its CSV file name.
    /// </summary>
    private static readonly (string Id, string File)[] ReferenceFiles =
    [
        ("frames", "frames.csv"), ("longitudinals", "longitudinals.csv"),
        ("decks", "decks.csv"), ("zones", "custom_zones.csv"),
    ];

    /// <summary>
    /// Only one refresh runs at a time. A call made while one is running just sets _weightsAgain,
    /// and the running loop then repeats with the current state, so requests made during a refresh
    /// are merged into one more pass.
    /// </summary>
    private async Task RefreshWeightsAsync(bool reveal = false)
    {
        _weights ??= WeightsDocument.CreateDefault();
        if (_weightsBusy) { _weightsAgain = true; return; }
        _weightsBusy = true;
        try
        {
            do
            {
                _weightsAgain = false;
                // Captured once per pass so the background computation and the payload use the
                // same document, even if _weights is replaced during an await.
                var doc = _weights;
                var models = _doc.Models.Where(m => m.Visible).ToList();
                var notice = new System.Text.StringBuilder();
                // Elements are cached per model key, so only models not read before are read. A
                // failed read is added to the notice and the other models still go ahead.
                foreach (var m in models) if (!_weightElements.ContainsKey(m.Key))
                    {
                        await Js($"window.workbenchWeights && window.workbenchWeights.notice({JsLiteral("Reading " + m.Key + "...")})"); try
                        {
                            var els = await ReadDiffElementsAsync(m, WeightExtractor.HasWeightData);
                            // The read was awaited, so the model is looked up again; if it has
                            // been removed meanwhile, its elements are not cached.
                            if (_doc.Find(m.Key) is not null) _weightElements[m.Key] = els;   // unloaded meanwhile
                        } catch (Exception e) { notice.Append($"Could not read {m.Key}: {e.Message} "); }
                    }
                // Built on the UI thread so the worker gets a fixed list. Models whose read failed
                // have no cache entry and drop out here.
                var snapshot = models.Where(m => _weightElements.ContainsKey(m.Key)).Select(m => (m.Key, _weightElements[m.Key])).ToList();
                var r = await Task.Run(() => ComputeWeights(snapshot, doc));
                // Pending _weightsNotice text is shown once, together with the read errors, and
                // then cleared.
                r.Notice = (notice.ToString() + _weightsNotice).Trim(); _weightsNotice = "";
                _weightsLast = r;
                await Js("window.workbenchWeights && window.workbenchWeights.set(" + JsonSerializer.Serialize(WeightsPayload(r, doc, _weightsRev, _weightsQuery, _weightsFilter, _weightsSelected, reveal)) + ")");
                // Only the first pass reveals; repeat passes keep the current view.
                reveal = false;
            } while (_weightsAgain);
        }
        catch (Exception e) { await Js($"window.workbenchWeights && window.workbenchWeights.notice({JsLiteral("Could not work out the weights: " + e.Message)})"); }
        finally { _weightsBusy = false; }
    }
    /// <summary>The calculation on its own, run on the worker pool. The models arrive as
    /// lists already read.</summary>
    internal static WeightsComputation ComputeWeights(
        IReadOnlyList<(string Key, List<DiffElement> Elements)> models, WeightsDocument doc)
    {
        var r = new WeightsComputation();
        foreach (var (key, elements) in models)
        {
            // Each model is extracted with its own unit from the document.
            var items = WeightExtractor.Extract(key, elements, doc.Basis, doc.UnitOf(key));
            r.Items.AddRange(items);
            // Per model, this stores key, element count, count with a weight, and total kg with
            // missing weights counted as 0, plus the set and the guessed unit. With weights 2,
            // null and 5 it gives 3 elements, 2 with weight and 7 kg.
            r.Models.Add((key, items.Count, items.Count(i => i.Kg is not null), items.Sum(i => i.Kg ?? 0),
                doc.UnitOf(key), WeightExtractor.GuessUnit(elements, doc.Basis)));
        }
        // Summary, file and spool groups and conditions all use the effective items, not the raw
        // extracted ones.
        r.Effective = WeightCalculator.Effective(r.Items, doc);
        r.Summary = WeightCalculator.Summarize(r.Effective, doc);
        r.ByFile = WeightCalculator.GroupBy(r.Effective, e => e.Item.Model);
        // Only items that have a "Spool Name" value are grouped by spool; a blank name lands in
        // "(no spool)".
        r.BySpool = WeightCalculator.GroupBy(r.Effective.Where(e => e.Item.Values.ContainsKey("Spool Name")), SpoolKeyOf);
        // One result is made for each condition in the document, using the lightship summary and
        // the document's deadweight.
        foreach (var c in doc.Conditions) r.Conditions.Add(WeightCalculator.Condition(c, r.Summary, doc.Deadweight));
        return r;
    }
    private static string SpoolKeyOf(EffectiveItem e)
        => e.Item.Values.TryGetValue("Spool Name", out var n) && !string.IsNullOrWhiteSpace(n) ? n : "(no spool)";

    // ---- snapshot ----

    private static double? N(double v) => double.IsFinite(v) ? Math.Round(v, 6) : null;
    /// <summary>
    /// N rounds to 6 decimals and turns NaN or infinity into null, since System.Text.Json by
    /// default refuses non-finite numbers. A null point gives null; otherwise this gives [L, T, V].
    /// </summary>
    private static double?[]? Cg(CgPoint? c) => c is { } p ? [N(p.L), N(p.T), N(p.V)] : null;
    /// <summary>
    /// Properties taken straight from g keep their C# names (Name, Items, WithoutWeight,
    /// WithoutCg), while the others are camelCase, so the script sees both styles.
    /// </summary>
    private static object GroupJson(GroupResult g) => new { g.Name, g.Items, g.WithoutWeight, g.WithoutCg, kg = N(g.Kg), marginPercent = N(g.MarginPercent), marginKg = N(g.MarginKg), totalKg = N(g.TotalKg), cg = Cg(g.Cg), cgCoverage = N(g.CgCoverage) };

    /// <summary>
    /// The status enum is sent as its name.
    /// </summary>
    private static object ChecksJson(IReadOnlyList<TargetCheck> checks)
        => checks.Select(c => new { what = c.What, target = N(c.Target), actual = N(c.Actual), delta = N(c.Delta), tolerance = N(c.Tolerance), status = c.Status.ToString() }).ToList();
    /// <summary>
    /// A missing weight goes through NaN so that N sends it as null.
    /// </summary>
    private static object ElementJson(EffectiveItem e) => new {
        key = e.Item.Key, model = e.Item.Model, label = e.Item.Label, name = e.Item.Name, stock = e.Item.StockName, guid = e.Item.GlobalId,
        group = e.Group, rules = e.ByRules,
        kg = N(e.Item.Kg ?? double.NaN),          // NaN -> null on the other side
        originalKg = N(e.Original.Kg ?? double.NaN), cg = Cg(e.Item.Cg), originalCg = Cg(e.Original.Cg),
        edited = e.Edited, excluded = e.Excluded,
        unitAssumed = e.Item.UnitAssumed };
    /// <summary>
    /// total counts the rows matching the query and filter, items counts all effective items, and
    /// at most MaxWeightRows rows are sent. For example, 1200 matches with a cap of 500 send 500
    /// rows, with total 1200.
    /// </summary>
    private static object ListJson(WeightsComputation r, string query, string filter)
    {
        var filtered = WeightEdits.Filter(r.Effective, query, filter).ToList();
        return new { total = filtered.Count, items = r.Effective.Count, elements = filtered.Take(MaxWeightRows).Select(ElementJson).ToList() };
    }
    /// <summary>
    /// The key is searched among all effective items, so a selected element is still sent when the
    /// filter hides it. An unknown key gives null.
    /// </summary>
    private static object? SelectedJson(WeightsComputation r, string? key)
        => key is null ? null : r.Effective.FirstOrDefault(e => e.Item.Key == key) is { } e ? ElementJson(e) : null;
    /// <summary>
    /// settings is parsed from the document's JSON so it is nested as an object rather than a
    /// string. Each checkStatus is the worst status among its checks.
    /// </summary>
    internal static object WeightsPayload(WeightsComputation r, WeightsDocument doc, int rev = 0, string query = "", string filter = "", string? selected = null, bool reveal = false) => new {
        rev, list = ListJson(r, query, filter), selected = SelectedJson(r, selected), reveal,
        excludedTotal = r.Summary.Excluded,
        editedCount = r.Summary.Edited,
        settings = JsonDocument.Parse(doc.ToJson()).RootElement, notice = r.Notice,
        models = r.Models.Select(m => new { key = m.Key, elements = m.Elements, withWeight = m.WithWeight, kg = N(m.Kg), unit = m.Unit.ToString(), authored = m.Authored.ToString() }).ToList(),
        groups = r.Summary.Groups.Select(GroupJson).ToList(),
        lightship = GroupJson(r.Summary.Lightship),
        byFile = r.ByFile.Select(GroupJson).ToList(),
        bySpool = r.BySpool.Select(GroupJson).ToList(),
        checks = ChecksJson(r.Summary.LightshipChecks), checkStatus = WeightCalculator.Worst(r.Summary.LightshipChecks).ToString(),
        conditions = r.Conditions.Select(c => new {
            name = c.Name, lightshipKg = N(c.LightshipKg), deadweightKg = N(c.DeadweightKg), totalKg = N(c.TotalKg),
            cg = Cg(c.Cg),
            rows = c.Rows.Select(x => new { name = x.Name, category = x.Category, percent = N(x.Percent), kg = N(x.Kg), cg = Cg(x.Cg) }).ToList(),
            checks = ChecksJson(c.Checks), checkStatus = WeightCalculator.Worst(c.Checks).ToString() }).ToList(),
    };

    /// <summary>Save the latest computed weights. <paramref name="what"/> is "report" (the HTML
    /// report), "summary" (group and condition tables as CSV) or "items"
    /// (every element as CSV). <paramref name="path"/> is null when invoked from the UI
    /// button: we ask where first, the way an export should.</summary>
    internal async Task ExportWeightsAsync(string what, string? path)
    {
        // Both the last computation and the document are needed; without them the user is asked to
        // refresh.
        if (_weightsLast is null || _weights is null) { await Js("window.workbenchWeights && window.workbenchWeights.notice('Press Refresh first.')"); return; }
        try
        {
            string text, title, filter, ext, name;
            // Any value other than "items" or "summary" builds the HTML report.
            switch (what)
            {
                case "items":
                    text = WeightsReport.ItemsCsv(_weightsLast.Items, _weights);
                    (title, filter, ext, name) = ("Save the weights of the elements", "CSV (*.csv)|*.csv", "csv", "weights-elements.csv"); break;
                case "summary":
                    text = WeightsReport.SummaryCsv(_weightsLast.Summary, _weightsLast.Conditions, _weightsLast.ByFile, _weightsLast.BySpool);
                    (title, filter, ext, name) = ("Save the weights of the groups and conditions", "CSV (*.csv)|*.csv", "csv", "weights-summary.csv"); break;
                default:
                    // The report name comes from the open file, or "Weights" when the file has
                    // never been saved.
                    var baseName = _doc.FilePath is null ? "Weights" : Path.GetFileNameWithoutExtension(_doc.FilePath);
                    text = WeightsReport.Build(baseName, _weights, _weightsLast.Summary, _weightsLast.Conditions, _weightsLast.ByFile, _weightsLast.BySpool); title = "Save the weight report"; filter = "HTML (*.html)|*.html"; ext = "html"; name = "weights.html"; break;
            }
            // With no path given, a save dialog is shown; cancelling returns without writing
            // anything.
            if (path is null)
            {
                using var dialog = new SaveFileDialog
                {
                    Title = title, Filter = filter, DefaultExt = ext, FileName = name,
                    InitialDirectory = _lastBcfFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = dialog.FileName;
                // The chosen folder becomes the starting folder of the next dialog that uses
                // _lastBcfFolder.
                _lastBcfFolder = Path.GetDirectoryName(path);
            }
            // The HTML report is written without a BOM.
            File.WriteAllText(path, text, new System.Text.UTF8Encoding(ext == "csv"));  // BOM opens Excel cleanly
            await Js($"window.workbenchWeights && window.workbenchWeights.notice({JsLiteral("Written to " + Path.GetFileName(path) + (ext == "html" ? " (open it in a browser to print it to PDF)." : "."))})");
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { await Js($"window.workbenchWeights && window.workbenchWeights.notice({JsLiteral("Could not write the file: " + e.Message)})"); }
    }

    /// <summary>Isometric options of one request. Overrides and pictures are keyed "model\nspool";
    /// pictures may also carry a view after a separator.</summary>
    internal sealed partial class IsoRequest
    {
        /// <summary>
        /// Returns a point only for an array of exactly two numbers; any other shape gives null.
        /// </summary>
        static Pt? ReadPair(JsonElement o, string name)
        {
            return o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 2 && v[0].ValueKind == JsonValueKind.Number && v[1].ValueKind == JsonValueKind.Number ? new Pt(v[0].GetDouble(), v[1].GetDouble()) : null;
        }
        public FitLock Lock;
        public DxfPictureMode PictureMode;
        public bool EndPositions;
        public bool Grayscale;
        public bool BlackLines;
        public long Seq;
        public Pt DrawingOffset;
        /// <summary>
        /// A control character, so it cannot clash with text in model or spool names.
        /// </summary>
        private const string ViewSeparator = "\x01";
        /// <summary>
        /// Overrides and pictures are keyed by this same newline-joined key.
        /// </summary>
        public static string OverrideKey(string model, string spool) => model + "\n" + spool;
        /// <summary>
        /// Lookup goes from most to least specific: key, separator and view; then key and
        /// separator, which covers all views; then the bare key. A picture stored only under the
        /// bare key is still found for every view.
        /// </summary>
        public View3D? PictureFor(string model, string spool, Workbench.Piping.Isometric.IsoView view)
        {
            var key = OverrideKey(model, spool);
            return Pictures.TryGetValue(key + ViewSeparator + view, out var p) ? p
                : Pictures.TryGetValue(key + ViewSeparator, out var all) ? all
                : Pictures.TryGetValue(key, out var legacy) ? legacy : null;
        }
        public Workbench.Piping.Isometric.IsoOverrides? OverridesFor(string model, string spool)
            => Overrides.TryGetValue(OverrideKey(model, spool), out var ov) ? ov : null;
    }

    /// <summary>
    /// Gives 0 when the property is missing, is not a number, or does not fit an Int32.
    /// </summary>
    private static int IntProperty(string name, JsonElement col) => col.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
    /// <summary>
    /// Gives "" for a missing, non-string or null value.
    /// </summary>
    private static string StringProperty(string name, JsonElement row) => row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    internal static string ValueOrEmpty(IReadOnlyDictionary<string, string> d, string n) => d.TryGetValue(n, out var v) ? v : "";
    internal static string StripAmpersands(string s) => s.Replace("&", "");
    /// <summary>
    /// The fallback is used when the property is missing or is not a number.
    /// </summary>
    private static double NumberProperty(string name, double fallback, JsonElement msg) =>
        msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;
}
