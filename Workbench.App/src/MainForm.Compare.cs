/*
 * Handles the page's messages for the compare window and the CAD import/export window, queuing
 * each action with BeginInvoke so it runs after the message handler returns. CompareAsync reads
 * every element of both models, keeps the ModelDiff and the two model keys in _lastDiff and
 * _lastDiffNames, and pushes counts and a capped item list to the page. ExportDiffAsync reads only
 * those two fields, so a report or BCSV needs an earlier successful compare. CAD import converts
 * the chosen drawing to IFC on a worker thread and adds the result as a model; CAD export rebuilds
 * geometry from the page's JSON through ReadPieces and passes it to CadDwgDxfWriter.
 */
using System.Text;
using System.Text.Json;
using Workbench.Core.Review;
using Workbench.Interop.Cad;

namespace Workbench.App;

// Compare versions (two models diffed, HTML report and BCSV) and CAD import and export.
public partial class MainForm : Form
{
    /// <summary>
    /// Keys of the two models in the last successful compare, set right after _lastDiff so an
    /// export labels the same diff it writes.
    /// </summary>
    private (string Old, string New) _lastDiffNames;

    /// <summary>The compare window: two models compared by key, the HTML report and the BCSV of the last comparison.</summary>
    private void HandleDiffMessage(JsonElement msg)
    {
        if (!Require("diff")) return;
        switch (Str(msg, "action"))
        {
            case "compare":
            {
                // The keys are read now, so the queued work captures plain strings rather than the
                // message element.
                string? oldKey = Str(msg, "old"), newKey = Str(msg, "new");
                BeginInvoke(() => CompareAsync(oldKey, newKey));
                break;
            }
            case "report":
                BeginInvoke(() => ExportDiffAsync(null, bcsv: false));
                break;
            case "bcsv":
                BeginInvoke(() => ExportDiffAsync(null, bcsv: true));
                break;
        }
    }

    /// <summary>Compares the old model with the new one and pushes the counts and the first <see cref="MaxDiffItems"/> items to the page.</summary>
    internal async Task CompareAsync(string? oldKey, string? newKey)
    {
        // A compare requested while one is still awaiting is dropped, not queued.
        if (_diffRunning) return;
        // Fails when either key matches no open model, because Find then gives null.
        if (_doc.Find(oldKey) is not { } oldModel || _doc.Find(newKey) is not { } newModel)
        {
            await Notice("Diff", "Choose two open models to compare.");
            return;
        }
        _diffRunning = true;
        try
        {
            // The predicate accepts every element, so the whole of each model is compared.
            var old = await ReadDiffElementsAsync(oldModel, _ => true);
            var current = await ReadDiffElementsAsync(newModel, _ => true);
            _lastDiff = ModelDiff.Compare(old, current);
            _lastDiffNames = (oldModel.Key, newModel.Key);
            var d = _lastDiff;
            // Only the first MaxDiffItems items go to the page, and truncated tells it that more
            // exist; for example, 1200 items with a cap of 500 send 500 and set truncated to true.
            await Js("window.workbenchDiff && window.workbenchDiff.set(" + JsonSerializer.Serialize(new
            {
                oldName = oldModel.Key, newName = newModel.Key,
                added = d.Count(DiffKind.Added), removed = d.Count(DiffKind.Removed), moved = d.Count(DiffKind.Moved), changed = d.Count(DiffKind.Changed),
                unchanged = d.Unchanged, baseCount = d.BaseCount, newCount = d.NewCount,
                items = d.Items.Take(MaxDiffItems), truncated = d.Items.Count > MaxDiffItems,
            }, PageJson) + ")");
        }
        catch (Exception ex)
        {
            // Any failure in reading, comparing or pushing ends here, and the finally clause still
            // clears _diffRunning so later compares can run.
            await Notice("Diff", "Could not compare the models: " + ex.Message);
        }
        finally { _diffRunning = false; }
    }

    /// <summary>Writes the last comparison as the HTML report, or as a BCSV (one coloured view per kind of change).</summary>
    internal async Task ExportDiffAsync(string? path, bool bcsv)
    {
        if (_lastDiff is null) { await Notice("Diff", "Compare two models first."); return; }
        try
        {
            // Only BcsvWriter sets this, so an HTML report always reports zero skipped.
            int skipped = 0;
            var (oldName, newName) = _lastDiffNames;
            // The content is built before the dialog opens, so a cancelled dialog discards text
            // that is already complete.
            string text = bcsv ? BcsvWriter.Build(_lastDiff, oldName, newName, null, out skipped) : DiffReport.Build(_lastDiff, oldName, newName);
            // A caller that passes a path skips the dialog.
            path ??= Ask(new SaveFileDialog
            {
                Title = bcsv ? "Save the comparison as BCSV" : "Save the comparison report",
                Filter = bcsv ? "BCSV (*.bcsv)|*.bcsv" : "HTML (*.html)|*.html",
                FileName = bcsv ? "comparison.bcsv" : "comparison.html",
            });
            if (path is null) return;
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            await Notice("Diff", "Comparison written to " + Path.GetFileName(path)
                + (skipped > 0 ? " (" + skipped + " element(s) without a Global ID are in no view)." : "."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Notice("Diff", "Could not write the comparison: " + ex.Message);
        }
    }

    /// <summary>The import / export window: a DXF imported as a model, and the pieces the page sends exported as DXF.</summary>
    private void HandleCadioMessage(JsonElement msg)
    {
        if (!Require("cad-import")) return;
        switch (Str(msg, "action"))
        {
            case "import":
                BeginInvoke(() => ImportCadAsync(null));
                break;
            case "export":
            {
                // Any other format value, including a missing one, exports DXF.
                bool dwg = Str(msg, "format") == "dwg";
                // The pieces are parsed now, while the message is still in hand; only the list is
                // captured by the queued call.
                var pieces = ReadPieces(msg);
                BeginInvoke(() => ExportCadAsync(null, dwg, pieces));
                break;
            }
        }
    }

    /// <summary>The pieces as the page sends them: name, layer, meshes (flat vertex coordinates and triangle indices) and polylines (flat point coordinates, closed).</summary>
    internal static List<ExportPiece> ReadPieces(JsonElement msg)
    {
        // A missing or non-array property gives an empty array, and GetDouble throws on an element
        // that is not a number.
        static double[] Numbers(JsonElement e, string name) =>
            e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(v => v.GetDouble()).ToArray() : [];
        // Flat coordinates are grouped in threes and any remainder is dropped; for example, 7
        // numbers give 2 points.
        static IEnumerable<ImportedPoint> Points(double[] v) => Enumerable.Range(0, v.Length / 3).Select(i => new ImportedPoint(v[3 * i], v[3 * i + 1], v[3 * i + 2]));
        static IEnumerable<JsonElement> All(JsonElement e, string name) =>
            e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : [];
        var pieces = new List<ExportPiece>();
        foreach (var p in All(msg, "pieces"))
        {
            var geometry = new ImportedGeometry();
            foreach (var m in All(p, "meshes"))
            {
                var mesh = new ImportedMesh();
                mesh.Vertices.AddRange(Points(Numbers(m, "vertices")));
                var t = Numbers(m, "triangles");
                // Indices arrive as doubles and the int cast truncates them; they are grouped in
                // threes like the points.
                mesh.Triangles.AddRange(Enumerable.Range(0, t.Length / 3).Select(i => ((int)t[3 * i], (int)t[3 * i + 1], (int)t[3 * i + 2])));
                geometry.Meshes.Add(mesh);
            }
            foreach (var l in All(p, "polylines"))
            {
                // Only a JSON true closes the polyline; a missing value, false, or the string
                // "true" leaves it open.
                var line = new ImportedPolyline { Closed = l.TryGetProperty("closed", out var c) && c.ValueKind == JsonValueKind.True };
                line.Points.AddRange(Points(Numbers(l, "points")));
                geometry.Polylines.Add(line);
            }
            // A missing name or layer becomes an empty string.
            pieces.Add(new ExportPiece(Str(p, "name") ?? "", Str(p, "layer") ?? "", geometry));
        }
        return pieces;
    }

    /// <summary>Converts a DXF to an IFC beside it and adds that as a model; the counts and the issues go to the page.</summary>
    internal async Task ImportCadAsync(string? path)
    {
        path ??= Ask(new OpenFileDialog
        {
            Title = "Import a CAD drawing",
            Filter = "CAD drawings (*.dxf;*.dwg)|*.dxf;*.dwg|All files (*.*)|*.*",
            InitialDirectory = _lastCadImportFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        });
        if (path is null) return;
        // The folder is remembered before conversion, so it is kept even when the import fails.
        _lastCadImportFolder = Path.GetDirectoryName(path);
        try
        {
            // Conversion runs on the thread pool, and the await returns to the window's thread for
            // AddFile and Js.
            var r = await Task.Run(() => CadToIfc.Convert(path));
            // A conversion can report counts and issues without producing an IFC; then no model is
            // added, and the page gets ifc as null.
            if (r.IfcPath is not null) AddFile(r.IfcPath);
            await Js("window.workbenchCadio && window.workbenchCadio.imported(" + JsonSerializer.Serialize(new
            {
                file = Path.GetFileName(path), entities = r.Entities, layers = r.Layers, blocks = r.Blocks, issues = r.Issues,
                ifc = r.IfcPath is null ? null : Path.GetFileName(r.IfcPath),
            }) + ")");
        }
        catch (Exception ex)
        {
            await Notice("Cadio", "Could not import " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    /// <summary>Writes the pieces as a DXF (a DWG is refused by the writer with its reason).</summary>
    internal async Task ExportCadAsync(string? path, bool dwg, List<ExportPiece> pieces)
    {
        if (pieces.Count == 0) { await Notice("Cadio", "There is nothing to export."); return; }
        path ??= Ask(new SaveFileDialog
        {
            Title = "Export as " + (dwg ? "DWG" : "DXF"),
            Filter = dwg ? "DWG (*.dwg)|*.dwg" : "DXF (*.dxf)|*.dxf",
            FileName = dwg ? "export.dwg" : "export.dxf",
        });
        if (path is null) return;
        try
        {
            // Writing runs off the window's thread, and the writer's NotSupportedException is
            // caught below along with file errors.
            await Task.Run(() => CadDwgDxfWriter.Write(path, dwg, pieces));
            await Notice("Cadio", pieces.Count + " piece(s) exported to " + Path.GetFileName(path) + ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            await Notice("Cadio", "Could not export: " + ex.Message);
        }
    }
}
