using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Workbench.Piping.Building;
using Workbench.Piping.Model;
using Workbench.Piping.Pcf;
using Workbench.Piping.PcfImport;
using Workbench.Piping.Production;
using Workbench.Piping.Reading;
using Workbench.Piping.Spools;

namespace Workbench.App;

// The piping jobs of the Spools window: each model's spools, the operator's moves and the auto-spool
// rules on them, PCF export and import, and the production report.
public partial class MainForm : Form
{
    /// <summary>What each model gave: its <see cref="SpoolsView"/>, or the error it was read with.</summary>
    private readonly Dictionary<string, object> _spoolResults = new();
    /// <summary>Each model's network with its own spools (<see cref="_spoolBase"/>), and with the moves and rules applied (<see cref="_spoolSources"/>).</summary>
    private readonly Dictionary<string, (PipeNetwork Network, SpoolSet Spools)> _spoolBase = new(), _spoolSources = new();
    /// <summary>The operator's moves, by model key; kept while the model is away, so an undone removal finds them again.</summary>
    private readonly Dictionary<string, SpoolEdits> _spoolEdits = new();
    private readonly Dictionary<string, FrameExtent> _frameExtents = new();

    /// <summary>Names as the page and Piping.json write them, both ways; enums by name.</summary>
    private static readonly JsonSerializerOptions PageJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>One model as the Spools window shows it.</summary>
    private sealed record SpoolsView(string Model, object[] Spools, object? Unassigned, object[] Issues);

    private static object SpoolRow(SpoolSummary s) => new
    {
        name = s.Name, proposed = s.Proposed, edited = s.Edited,
        weightKg = s.WeightKg, lengthMm = s.PipeLengthMm, longestMm = s.LongestPipeMm, neighbours = s.Neighbours,
        parts = s.Parts.Select(p => new { id = p.Id, kind = p.Kind.ToString(), stock = p.StockName, globalId = p.IfcGlobalId }),
    };

    /// <summary>Reads one model into its network and the spools it names. Runs off the window's thread; the stream, if any, is closed here.</summary>
    internal (object Result, PipeNetwork Network, SpoolSet Spools) AnalyzeModel(string key, string? path, Stream? stream, string ext)
    {
        IReadOnlyList<PropertyBag> bags;
        using (stream)
            bags = stream != null ? IfcPipeReader.Read(stream, ext) : IfcPipeReader.Read(path!);
        var build = PipeNetworkBuilder.Build(bags);
        var spools = SpoolBuilder.Group(build.Network);
        var issues = build.Issues.Select(i => (object)new { part = i.Component, severity = i.Severity.ToString(), message = i.Message }).ToArray();
        return (new SpoolsView(key, spools.Spools.Select(SpoolRow).ToArray(), spools.Unassigned is { } u ? SpoolRow(u) : null, issues), build.Network, spools);
    }

    /// <summary>The model's own spools with its moves and the auto-spool rules applied: what the window, the exports and the report use.</summary>
    private void RebuildSpools(string key)
    {
        if (!_spoolBase.TryGetValue(key, out var model)) return;
        var spools = AutoSpooler.Apply(model.Network, model.Spools, _autoRules, _spoolEdits.TryGetValue(key, out var edits) ? edits : null);
        _spoolSources[key] = (model.Network, spools);
        if (_spoolResults.TryGetValue(key, out var result) && result is SpoolsView view)
            _spoolResults[key] = view with { Spools = spools.Spools.Select(SpoolRow).ToArray(), Unassigned = spools.Unassigned is { } u ? SpoolRow(u) : null };
    }

    /// <summary>Every model read so far, in the document's order.</summary>
    private void PushSpools() =>
        Js("window.workbenchSpools && window.workbenchSpools.set("
            + JsonSerializer.Serialize(_doc.Models.Where(m => _spoolResults.ContainsKey(m.Key)).Select(m => _spoolResults[m.Key]), PageJson) + ")");

    /// <summary>Opening the window reads the models not read yet; closing it stops the reading after the model in hand.</summary>
    private void SpoolsWindowChanged(bool open)
    {
        _spoolsOpen = open;
        ReadSpoolsSoon();
    }

    private void ReadSpoolsSoon()
    {
        if (!_spoolsOpen) return;
        if (_spoolsRunning) _spoolsAgain = true;
        else _ = ReadSpoolsAsync();
    }

    /// <summary>A model gone from the document takes its spools and frame with it; a new one is read while the window is open.</summary>
    private void SpoolModelsChanged()
    {
        void Drop<T>(Dictionary<string, T> by)
        {
            foreach (var key in by.Keys.Where(k => _doc.Find(k) is null).ToList()) by.Remove(key);
        }
        Drop(_spoolResults); Drop(_spoolBase); Drop(_spoolSources); Drop(_frameExtents);
        ReadSpoolsSoon();
    }

    private static T? PageValue<T>(JsonElement msg, string name) where T : class =>
        msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? JsonSerializer.Deserialize<T>(v.GetRawText(), PageJson) : null;

    private void HandleSpoolsMessage(JsonElement msg)
    {
        string? action = Str(msg, "action");
        if (!Require(action is "pcf" or "pcfImport" ? "pcf" : "piping")) return;
        string model = Str(msg, "model") ?? "";
        switch (action)
        {
            // The model's moves, whole: {"moves": {part id: spool or null}}.
            case "edits":
                _spoolEdits[model] = SpoolEdits.FromJson(msg.TryGetProperty("edits", out var edits) ? edits.GetRawText() : null);
                _doc.IsDirty = true;
                RebuildSpools(model);
                PushSpools();
                break;
            // What the rules sent would propose, without keeping them.
            case "propose" when _spoolBase.TryGetValue(model, out var source):
            {
                var p = AutoSpooler.Propose(source.Network, source.Spools, PageValue<AutoSpoolRules>(msg, "rules") ?? _autoRules, _spoolEdits.TryGetValue(model, out var moves) ? moves : null);
                Js("window.workbenchSpools && window.workbenchSpools.proposal(" + JsonSerializer.Serialize(new { model, spools = p.Proposed.Select(SpoolRow), left = p.Left.Select(x => x.Id), tooBig = p.TooBig }) + ")");
                break;
            }
            // The rules sent are kept, and every model's spools follow them.
            case "apply":
                _autoRules = PageValue<AutoSpoolRules>(msg, "rules") ?? _autoRules;
                _doc.IsDirty = true;
                foreach (var key in _spoolBase.Keys.ToList()) RebuildSpools(key);
                PushSpools();
                break;
            case "pcf":
            {
                var names = msg.TryGetProperty("spools", out var n) && n.ValueKind == JsonValueKind.Array ? n.EnumerateArray().Select(x => x.GetString()!).ToList() : new List<string>();
                var settings = PcfSettings.From(msg.TryGetProperty("settings", out var s) ? s : default);
                BeginInvoke(() => ExportPcfAsync(null, model, names, settings));
                break;
            }
            case "pcfImport":
                BeginInvoke(() => ImportPcfAsync(null));
                break;
            // "report" (HTML), "summary", "cutlist" or "joints" (CSV).
            case "production":
            {
                string what = Str(msg, "what") ?? "report";
                var rates = PageValue<ProductivityRates>(msg, "rates");
                var paint = PageValue<PaintSettings>(msg, "paint");
                var stock = PageValue<StockOptions>(msg, "stock");
                BeginInvoke(() => ExportProductionAsync(what, null, model, rates, paint, stock));
                break;
            }
        }
    }

    /// <summary>One PCF per chosen spool of the model, written into <paramref name="folder"/> (asked for when null) and checked as ISOGEN would read it.</summary>
    internal async Task<PcfExportResult> ExportPcfAsync(string? folder, string model, IReadOnlyCollection<string> names, PcfSettings settings)
    {
        var result = new PcfExportResult();
        var chosen = _spoolSources.TryGetValue(model, out var source) ? source.Spools.Spools.Where(s => names.Contains(s.Name!)).ToList() : new List<SpoolSummary>();
        if (chosen.Count == 0) { await Notice("Spools", result.Message = "There are no spools to export."); return result; }
        try
        {
            if (folder is null)
            {
                using var dlg = new FolderBrowserDialog { Description = "Export the PCF files into", SelectedPath = _lastPcfFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
                if (dlg.ShowDialog(this) != DialogResult.OK) return result;
                folder = _lastPcfFolder = dlg.SelectedPath;
            }
            var options = settings.ToOptions();
            foreach (var (name, pcf) in PcfBuilder.BuildAll(source.Network, new SpoolSet(chosen, null), options))
            {
                string file = Path.Combine(folder, PcfBuilder.FileName(name!));
                PcfBuilder.Save(file, pcf, options);
                result.Written.Add(file);
                foreach (var issue in PcfValidator.Validate(pcf).Where(i => i.Severity != PcfSeverity.Info))
                {
                    if (issue.Severity == PcfSeverity.Error) result.Errors++; else result.Warnings++;
                    result.Problems.Add(Path.GetFileName(file) + ": " + issue);
                }
            }
            result.Files = result.Written.Count;
            result.Folder = folder;
            result.Message = result.Files + " PCF file(s) written to " + folder + ": " + result.Errors + " error(s), " + result.Warnings + " warning(s)"
                + (result.Problems.Count > 0 ? " (" + result.Problems[0] + ")" : "") + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result.Message = "Could not write the PCF files: " + ex.Message;
        }
        await Notice("Spools", result.Message);
        return result;
    }

    /// <summary>A .pcf (asked for when null) turned into an IFC beside it, which joins the document as a model.</summary>
    internal async Task<PcfToIfcResult?> ImportPcfAsync(string? path)
    {
        try
        {
            path ??= Ask(new OpenFileDialog
            {
                Title = "Import a PCF file",
                Filter = "PCF (*.pcf)|*.pcf|All files (*.*)|*.*",
                InitialDirectory = _lastPcfImportFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            });
            if (path is null) return null;
            _lastPcfImportFolder = Path.GetDirectoryName(path);
            var result = PcfToIfc.Convert(path);
            // With no part to show, nothing was written, and the last issue says so.
            if (result.IfcPath.Length == 0) { await Notice("Spools", result.Issues.Last()); return result; }
            AddFile(result.IfcPath);
            await Notice("Spools", Path.GetFileName(path) + " imported as " + Path.GetFileName(result.IfcPath) + ": " + result.Summary + ".");
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Notice("Spools", "Could not import the PCF file: " + ex.Message);
            return null;
        }
    }

    /// <summary>The production report of the model's spools: <paramref name="what"/> is "summary", "cutlist" or "joints" (CSV), else the HTML report. <paramref name="path"/> is asked for when null.</summary>
    internal async Task ExportProductionAsync(string what, string? path, string model, ProductivityRates? rates, PaintSettings? paint, StockOptions? stock)
    {
        if (!_spoolSources.TryGetValue(model, out var source)) { await Notice("Spools", "There are no spools to report."); return; }
        try
        {
            var data = ProductionReport.Build(source.Network, source.Spools.Spools);
            string stem = Path.GetFileNameWithoutExtension(model);
            var (text, name) = what switch
            {
                "summary" => (ProductionReport.SummaryCsv(data, rates, paint), stem + "-production.csv"),
                "cutlist" => (ProductionReport.CutListCsv(data), stem + "-cutlist.csv"),
                "joints" => (ProductionReport.JointsCsv(data), stem + "-joints.csv"),
                _ => (ProductionReport.Html(stem, data, null, rates, stock, paint), stem + "-production.html"),
            };
            bool csv = name.EndsWith(".csv", StringComparison.Ordinal);
            path ??= Ask(new SaveFileDialog
            {
                Title = "Save the production report",
                Filter = csv ? "CSV (*.csv)|*.csv" : "HTML (*.html)|*.html",
                DefaultExt = csv ? "csv" : "html",
                FileName = name,
                InitialDirectory = _lastPcfFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            });
            if (path is null) return;
            // The byte-order mark for CSV only, so a spreadsheet reads it as UTF-8.
            File.WriteAllText(path, text, new UTF8Encoding(csv));
            await Notice("Spools", "Written to " + Path.GetFileName(path) + (csv ? "." : " (open it in a browser to print it to PDF)."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Notice("Spools", "Could not write the report: " + ex.Message);
        }
    }
}
