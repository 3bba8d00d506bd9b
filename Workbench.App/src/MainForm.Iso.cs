using System.Text;
using System.Text.Json;
using Workbench.Drawing;
using Workbench.Drawing.Sheets;
using Workbench.Piping.Dxf;
using Workbench.Piping.Isometric;
using Workbench.Piping.Model;

namespace Workbench.App;

// Isometrics: one spool's sheet to the page, the HTML and DXF exports, the sheet templates, the
// ship references, and the command line of the batch export.
public partial class MainForm : Form
{
    private readonly List<string> _batchIsoExtra = new();
    private readonly Dictionary<string, SheetTemplate> _userTemplates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>This PC's own templates: a folder each, named after the template, holding its title block.</summary>
    private static string TemplatesFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "templates");

    /// <summary>The Isometric, sheet and ship references windows.</summary>
    private void HandleIsoMessage(JsonElement msg)
    {
        if (!Require("iso")) return;
        // Read while msg is alive; only the request crosses into the queued work.
        var req = IsoRequest.From(msg);
        switch (Str(msg, "action"))
        {
            case "generate": BeginInvoke(() => GenerateIsoAsync(req)); break;
            case "html": BeginInvoke(() => ExportIsoHtmlAsync(null, req)); break;
            case "dxf": BeginInvoke(() => ExportIsoDxfAsync(null, req)); break;
            case "template": BeginInvoke(() => ImportTemplateAsync(null)); break;
            case "refs": BeginInvoke(() => ImportReferenceFiles(null)); break;
        }
    }

    /// <summary>One spool's sheet to the page, with the view it was drawn in, its runs and the fit a lock keeps.</summary>
    internal async Task GenerateIsoAsync(IsoRequest req)
    {
        object shown;
        try
        {
            var (drawing, sheet, template) = ComposeIso(req, req.Model, req.Spool);
            shown = new
            {
                seq = req.Seq, model = req.Model, spool = req.Spool, view = drawing.View.ToString(), mode = drawing.Mode.ToString(),
                svg = Svg(sheet, template, req, data: true),
                runs = drawing.Runs.Select(r => new { key = r.Key, factor = r.Factor }),
                fit = new { scale = sheet.FittedScale, fromX = sheet.DrawingFrom.X, fromY = sheet.DrawingFrom.Y, toX = sheet.DrawingTo.X, toY = sheet.DrawingTo.Y },
            };
        }
        catch (Exception e) { await Notice("Iso", "Could not draw " + req.Spool + ": " + e.Message); return; }
        await Js("window.workbenchIso && window.workbenchIso.show(" + JsonSerializer.Serialize(shown) + ")");
    }

    /// <summary>One spool's sheet as the request asks: the spool's own choices where the page made them, the request's otherwise.</summary>
    private (IsoResult Drawing, ComposedSheet Sheet, SheetTemplate Template) ComposeIso(IsoRequest req, string model, string spool)
    {
        if (!_spoolSources.TryGetValue(model, out var source) || source.Spools.Find(spool) is not { } found)
            throw new InvalidOperationException("there is no spool " + spool + " in " + model);
        string key = IsoRequest.OverrideKey(model, spool);
        req.Options.TryGetValue(key, out var o);
        var ov = req.OverridesFor(model, spool);
        // A view that names none ("best") lets the drawing choose.
        IsoView? view = Enum.TryParse(req.ViewChoices.TryGetValue(key, out var vc) ? vc : req.View, true, out IsoView v) ? v : null;
        var mode = ov?.Mode ?? (Enum.TryParse(req.Mode, true, out IsoMode m) ? m : IsoMode.Schematic);
        View3D? Picture(IsoView drawn) => o?.Picture3d == false ? null
            : req.PictureFor(model, spool, drawn) is { } p ? p with { Corner = o?.Corner ?? p.Corner } : null;
        var template = TemplateNamed(req.Template);
        var (drawing, sheet) = SpoolSheet.Compose(source.Network, found, template, view, mode, ov?.RunFactors,
            o?.Balloons ?? req.Balloons, o?.WeldNumbers ?? req.WeldNumbers, o?.Dimensions ?? req.Dimensions,
            o?.EndPositions ?? req.EndPositions, o?.Slopes ?? req.Slopes, req.Project, CurrentGrid(), req.References,
            Picture, req.Edits, req.Lock, o?.Offset ?? req.DrawingOffset);
        return (drawing, sheet, template);
    }

    /// <summary>The spools the request's scope takes in: every model's, one model's, or the one spool.</summary>
    private IEnumerable<(string Model, string Spool)> ChosenSpools(IsoRequest req) => req.Scope switch
    {
        "all" => _spoolSources.SelectMany(s => s.Value.Spools.Spools.Select(p => (s.Key, p.Name!))).ToList(),
        "model" => _spoolSources.TryGetValue(req.Model, out var s) ? s.Spools.Spools.Select(p => (req.Model, p.Name!)).ToList() : [],
        _ => [(req.Model, req.Spool)],
    };

    /// <summary>The chosen spools' sheets; a spool that cannot be drawn is counted and told in the result.</summary>
    private IEnumerable<(string Model, string Spool, ComposedSheet Sheet, SheetTemplate Template)> IsoSheets(IsoRequest req, PcfExportResult result)
    {
        foreach (var (model, spool) in ChosenSpools(req))
        {
            (IsoResult, ComposedSheet, SheetTemplate) made;
            try { made = ComposeIso(req, model, spool); }
            catch (Exception e) { result.Errors++; result.Problems.Add(spool + ": " + e.Message); continue; }
            yield return (model, spool, made.Item2, made.Item3);
        }
    }

    private static string SheetsWritten(PcfExportResult r, string where) =>
        r.Files + " sheet(s) written to " + where + (r.Errors > 0 ? ", " + r.Errors + " not drawn (" + r.Problems[0] + ")" : "") + ".";

    /// <summary>The sheet on its paper in millimetres, in grey or black lines as the request asks.</summary>
    private static string Svg(ComposedSheet composed, SheetTemplate template, IsoRequest req, bool data = false)
    {
        var sheet = composed.Sheet;
        if (req.BlackLines)
        {
            sheet = new IsoSheet { Title = sheet.Title };
            foreach (var l in composed.Sheet.Layers) sheet.AddLayer(l.Name, AciColor.White, l.Weight);
            foreach (var e in composed.Sheet.Entities) sheet.Add(e);
        }
        return SvgWriter.Write(sheet, new SvgOptions { Paper = (template.Width, template.Height), WeightsInDrawingUnits = true, Grayscale = req.Grayscale, DataAttributes = data });
    }

    /// <summary>The chosen spools' sheets in one HTML file, a sheet a page.</summary>
    internal async Task<PcfExportResult> ExportIsoHtmlAsync(string? file, IsoRequest req)
    {
        var result = new PcfExportResult();
        file ??= Ask(new SaveFileDialog
        {
            Title = "Export the isometrics as HTML", Filter = "HTML (*.html)|*.html", DefaultExt = "html", FileName = "isometrics.html",
            InitialDirectory = _lastIsoFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        });
        if (file is null) return result;
        result.Folder = _lastIsoFolder = Path.GetDirectoryName(Path.GetFullPath(file));
        var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Isometrics</title>\n"
            + "<style>@page{margin:0}svg{display:block;width:100%;height:auto;page-break-after:always}</style></head><body>\n");
        foreach (var s in IsoSheets(req, result)) { html.Append(Svg(s.Sheet, s.Template, req)); result.Files++; }
        try
        {
            File.WriteAllText(file, html.Append("</body></html>\n").ToString(), new UTF8Encoding(false));
            result.Written.Add(file);
            result.Message = SheetsWritten(result, Path.GetFileName(file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { result.Message = "Could not write the file: " + e.Message; }
        await Notice("Iso", result.Message);
        return result;
    }

    /// <summary>A DXF per chosen spool in the folder, named after the spool, its pictures kept as the request says.</summary>
    internal async Task<PcfExportResult> ExportIsoDxfAsync(string? folder, IsoRequest req)
    {
        var result = new PcfExportResult();
        if (folder is null)
        {
            using var dlg = new FolderBrowserDialog { Description = "Folder for the DXF sheets", SelectedPath = _lastIsoFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
            if (dlg.ShowDialog(this) != DialogResult.OK) return result;
            folder = dlg.SelectedPath;
        }
        static string Safe(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        try
        {
            Directory.CreateDirectory(folder);
            result.Folder = _lastIsoFolder = folder;
            foreach (var s in IsoSheets(req, result))
            {
                // Spools of the same name in two models: the second takes its model's name in front.
                string path = Path.Combine(folder, Safe(s.Spool) + ".dxf");
                if (result.Written.Contains(path)) path = Path.Combine(folder, Safe(Path.GetFileNameWithoutExtension(s.Model) + "-" + s.Spool) + ".dxf");
                DxfSheetWriter.Write(s.Sheet.Sheet, path, s.Template.Height, req.PictureMode, req.BlackLines);
                result.Written.Add(path);
                result.Files++;
            }
            result.Message = SheetsWritten(result, folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException) { result.Message = "Could not write the DXF: " + e.Message; }
        await Notice("Iso", result.Message);
        return result;
    }

    /// <summary>This PC's own templates, read from their folder when first asked for; one that cannot be read is left out.</summary>
    private Dictionary<string, SheetTemplate> UserTemplates()
    {
        if (_userTemplatesLoaded) return _userTemplates;
        _userTemplatesLoaded = true;
        if (!Directory.Exists(TemplatesFolder)) return _userTemplates;
        foreach (var dir in Directory.GetDirectories(TemplatesFolder))
        {
            string name = Path.GetFileName(dir);
            if (new[] { SheetFile, TitleBlockFile }.Select(f => Path.Combine(dir, f)).FirstOrDefault(File.Exists) is not { } file) continue;
            try { _userTemplates[name] = SheetTemplateImporter.Import(file, name).Template; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException) { }
        }
        return _userTemplates;
    }

    /// <summary>A factory template by name, else one of this PC's, else the first factory one.</summary>
    private SheetTemplate TemplateNamed(string name) =>
        SheetTemplates.Find(name) ?? (UserTemplates().TryGetValue(name, out var own) ? own : SheetTemplates.All[0]);

    /// <summary>The factory templates, then this PC's own, to the page; <paramref name="select"/> is the one to show.</summary>
    private void PushTemplates(string? select)
    {
        var list = SheetTemplates.All.Select(t => (t, own: false)).Concat(UserTemplates().Values.Select(t => (t, own: true)))
            .Select(x => new { name = x.t.Name, description = x.t.Description, own = x.own, fields = x.t.Fields.Select(f => f.Name) });
        Js("window.workbenchIso && window.workbenchIso.templates(" + JsonSerializer.Serialize(list) + ", " + JsLiteral(select) + ")");
    }

    /// <summary>A title block drawn in CAD becomes one of this PC's templates, named after its file.</summary>
    internal async Task ImportTemplateAsync(string? path)
    {
        path ??= Ask(new OpenFileDialog { Title = "Import a title block", Filter = "DXF (*.dxf)|*.dxf" });
        if (path is null) return;
        string name = Path.GetFileNameWithoutExtension(path);
        try
        {
            var imported = SheetTemplateImporter.Import(path, name);
            string dir = Path.Combine(TemplatesFolder, name);
            Directory.CreateDirectory(dir);
            File.Copy(path, Path.Combine(dir, TitleBlockFile), true);
            UserTemplates()[name] = imported.Template;
            PushTemplates(name);
            await Notice("Iso", "Sheet " + name + " added." + (imported.Notes.Count > 0 ? " " + string.Join(" ", imported.Notes) : ""));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            await Notice("Iso", "Could not read the title block: " + e.Message);
        }
    }

    /// <summary>The frame grid the models' frame files give.</summary>
    internal ShipGrid CurrentGrid() => ShipGrid.FromFrames(_frameExtents.Values);

    /// <summary>The ship's reference lines, from CSV files named as <see cref="ReferenceFiles"/> says, to the page with
    /// the frame grid; the page sends them back with each request.</summary>
    internal void ImportReferenceFiles(string[]? files)
    {
        if (files is null)
        {
            using var dlg = new OpenFileDialog { Title = "Import ship references", Filter = "CSV (*.csv)|*.csv", Multiselect = true };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            files = dlg.FileNames;
        }
        var refs = new Dictionary<string, string>();
        var other = new List<string>();
        foreach (var file in files)
        {
            var (id, _) = ReferenceFiles.FirstOrDefault(r => r.File.Equals(Path.GetFileName(file), StringComparison.OrdinalIgnoreCase));
            try { if (id is null) other.Add(Path.GetFileName(file)); else refs[id] = File.ReadAllText(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { other.Add(Path.GetFileName(file) + " (" + e.Message + ")"); }
        }
        var grid = CurrentGrid();
        Js("window.workbenchRefs && window.workbenchRefs.set(" + JsonSerializer.Serialize(new { refs, frameSpacing = grid.FrameSpacingMm, frameZero = grid.FrameZeroX }) + ")");
        if (other.Count > 0)
            Notice("Iso", "Not read: " + string.Join(", ", other) + ". The files are " + string.Join(", ", ReferenceFiles.Select(r => r.File)) + ".");
    }

    /// <summary>The batch export's options off the command line (see <see cref="RunBatchIsoAsync"/>), run once the window is up.</summary>
    internal void ReadBatchIso(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string? Next() => i + 1 < args.Length ? args[++i] : null;
            switch (args[i])
            {
                case "--export-iso": _batchIsoFile = Next(); break;
                case "--out": _batchIsoOut = Next(); break;
                case "--templates": _batchIsoTemplates = Next(); break;
                case "--corner": _batchIsoCorner = Next(); break;
                case "--refs": _batchIsoRefs = Next(); break;
                case "--ends": _batchIsoEnds = true; break;
                case "--dxf": _batchIsoDxf = true; break;
                case "--gray": _batchIsoGray = true; break;
                case "--black": _batchIsoBlack = true; break;
                default: _batchIsoExtra.Add(args[i]); break;
            }
        }
        Shown += async (_, _) => await RunBatchIsoAsync();
    }
}
