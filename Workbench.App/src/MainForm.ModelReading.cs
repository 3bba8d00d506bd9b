/*
 * Reads piping models in the background and turns them into spool results and diff rows for the
 * form. ReadSpoolsAsync walks the document's models and runs each unread one through AnalyzeModel
 * on a worker thread. It records frame extents for models that ShipGrid gives a frame number, and
 * pushes results to the page after each pass. Both methods open an embedded model from the package
 * as a stream and read a referenced one by its path.
 */
using Workbench.Core.Documents;
using Workbench.Core.Review;
using Workbench.Piping.Model;
using Workbench.Piping.Reading;
using Workbench.Piping.Spools;

namespace Workbench.App;

public partial class MainForm : Form
{
    // Spools are read one model at a time. A request that arrives while reading sets
    // `_spoolsAgain`, and the loop runs once more over whatever is still unread.
    private async Task ReadSpoolsAsync()
    {
        _spoolsRunning = true;
        try
        {
            do
            {
                // Cleared before the pass, so only requests arriving during this pass cause
                // another one.
                _spoolsAgain = false;
                // The list is a snapshot, so models added or removed during the awaits below don't
                // disturb this pass.
                foreach (var model in _doc.Models.ToList())
                {
                    if (!_spoolsOpen)
                        break;
                    // Models that already have a result are not read again, which limits a
                    // repeated pass to what is still unread.
                    if (_spoolResults.ContainsKey(model.Key))
                        continue;
                    await Js("window.workbenchSpools && window.workbenchSpools.busy("
                        + JsLiteral("Reading " + model.Key + "...") + ")");

                    object result;
                    PipeNetwork network = null;
                    SpoolSet spools = null;
                    try
                    {
                        string ext = Path.GetExtension(model.Source.Location) ?? "";
                        Stream stream = model.Source.Kind == ModelSourceKind.Embedded
                            ? _package?.OpenEntry(model.Source.Location)
                            : null;
                        string path = model.Source.Kind == ModelSourceKind.Referenced ? model.Source.Location : null;
                        (result, network, spools) = await Task.Run(() => AnalyzeModel(model.Key, path, stream, ext));

                        if (ShipGrid.FrameNumberOf(model.Key) is int frame)
                        {
                            // The scan opens its own stream from the package rather than reusing
                            // the one handed to the analysis.
                            Stream frameStream = model.Source.Kind == ModelSourceKind.Embedded
                                ? _package?.OpenEntry(model.Source.Location)
                                : null;
                            var extent = await Task.Run(() =>
                            {
                                using (frameStream)
                                    return frameStream != null
                                        ? FrameScanner.Extent(frameStream, ext)
                                        : FrameScanner.Extent(path);
                            });
                            // A null extent, or a model removed from the document meanwhile,
                            // leaves _frameExtents unchanged.
                            if (extent is { } span && _doc.Find(model.Key) != null)
                                _frameExtents[model.Key] = new FrameExtent(frame, span.Min, span.Max);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The first stack frame is appended to the message, so "Bad header" thrown
                        // at "at Reader.Parse()" becomes "Bad header (at Reader.Parse())".
                        string where = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
                        result = new
                        {
                            model = model.Key,
                            error = ex.Message + (where != null ? " (" + where + ")" : ""),
                            spools = new object[0],
                        };
                    }

                    // The model may have been removed while it was being read, and its result is
                    // then dropped.
                    if (_doc.Find(model.Key) != null)
                    {
                        _spoolResults[model.Key] = result;
                        if (network != null)
                        {
                            _spoolBase[model.Key] = (network, spools);
                            RebuildSpools(model.Key);
                        }
                    }
                }
                PushSpools();
            }
            while (_spoolsAgain);
        }
        finally
        {
            // Reset even when a pass throws, so the flag does not stay set after a failure.
            _spoolsRunning = false;
        }
    }

    // A model's elements as diff rows, optionally filtered by their property values.
    private async Task<List<DiffElement>> ReadDiffElementsAsync(ModelEntry model, Func<IReadOnlyDictionary<string, string>, bool> keep)
    {
        string ext = Path.GetExtension(model.Source.Location) ?? "";
        Stream stream = model.Source.Kind == ModelSourceKind.Embedded
            ? _package?.OpenEntry(model.Source.Location)
            : null;
        string path = model.Source.Kind == ModelSourceKind.Referenced ? model.Source.Location : null;
        return await Task.Run(() =>
        {
            IReadOnlyList<PropertyBag> bags;
            using (stream)
                bags = stream != null ? IfcPipeReader.Read(stream, ext) : IfcPipeReader.Read(path);
            // A null filter keeps every bag, and a row's name falls back from "Part Name" to the
            // bag's Name and then to an empty string.
            return bags
                .Where(b => keep == null || keep(b.Values))
                .Select(b => new DiffElement(b.IfcLabel, b.GlobalId, b.Get("Part Name") ?? b.Name ?? "", b.Get("Stock Name") ?? "", b.Values))
                .ToList();
        });
    }
}
