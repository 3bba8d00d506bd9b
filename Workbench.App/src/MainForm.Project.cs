using System.Text;
using System.Text.Json;
using Workbench.Core.Documents;
using Workbench.Core.Project;
using Workbench.Core.Weights;
using Workbench.Piping.Spools;

namespace Workbench.App;

// The project package: saved as a .workbench, opened from one or from a 1.0 .ifcpack, and the
// question about unsaved changes when the window closes.
public partial class MainForm : Form
{
    private void OpenProjectDialog()
    {
        string? path = Ask(new OpenFileDialog
        {
            Title = "Open a project",
            Filter = "Projects (*.workbench;*.ifcpack)|*.workbench;*.ifcpack|All files (*.*)|*.*",
        });
        if (path is not null) _ = OpenProjectAsync(path);
    }

    /// <summary>
    /// Opens a package as the project: its models replace the open ones, read from the package, and
    /// its spool moves, rules and weights come back. One that cannot be read, or was written by a
    /// newer Workbench, is refused with the reason and leaves the open project as it was. A 1.0
    /// package is taken in, but saved only as a new .workbench.
    /// </summary>
    internal async Task OpenProjectAsync(string path)
    {
        ProjectPackageReader package;
        WeightsDocument weights;
        AutoSpoolRules rules;
        Dictionary<string, SpoolEdits> edits = new();
        try
        {
            package = ProjectPackageReader.Open(path);
            try
            {
                weights = package.WeightsJson is { } w ? WeightsDocument.Parse(w) : WeightsDocument.CreateDefault();
                rules = new AutoSpoolRules();
                if (package.PipingJson is { } p)
                {
                    using var piping = JsonDocument.Parse(p);
                    if (piping.RootElement.TryGetProperty("rules", out var r)) rules = r.Deserialize<AutoSpoolRules>(PageJson) ?? rules;
                    if (piping.RootElement.TryGetProperty("edits", out var e) && e.ValueKind == JsonValueKind.Object)
                        foreach (var model in e.EnumerateObject()) edits[model.Name] = SpoolEdits.FromJson(model.Value.GetRawText());
                }
            }
            catch { package.Dispose(); throw; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Queued, so the start-up or a second launch goes on with its other files meanwhile.
            BeginInvoke(() => MessageBox.Show(this, "Could not open " + Path.GetFileName(path) + ": " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning));
            return;
        }

        // The settings first, so the models' reading, set off as they come in, already follows them.
        _weights = weights;
        _autoRules = rules;
        _spoolEdits.Clear();
        foreach (var e in edits) _spoolEdits[e.Key] = e.Value;
        _package?.Dispose();
        _package = package;
        _doc.RemoveModels(_doc.Models.ToArray());
        foreach (var entry in package.IfcEntries)
            _doc.Add(Path.GetFileName(entry), new ModelSource(ModelSourceKind.Embedded, entry));
        // The opened project starts clean, with nothing to undo back into the one before.
        _doc.History.Clear();
        _miUndo!.Enabled = _miRedo!.Enabled = false;
        _doc.IsDirty = false;
        bool legacy = package.Manifest.IsLegacy;
        _doc.FilePath = legacy ? null : path;
        _importedName = legacy ? package.Info?.Name ?? Path.GetFileNameWithoutExtension(path) : null;
        _importedPath = legacy ? path : null;
        _projectCreated = package.Info?.Created;
        // The package's own sheet templates become this PC's, where it has none of that name.
        foreach (var sheet in package.SheetFiles.Select(s => (path: s.Key.Split('/'), bytes: s.Value))
                     .Where(s => s.path.Length == 3 && s.path[2] is SheetFile or TitleBlockFile).GroupBy(s => s.path[1]))
        {
            string dir = Path.Combine(TemplatesFolder, sheet.Key);
            if (Directory.Exists(dir)) continue;
            Directory.CreateDirectory(dir);
            foreach (var file in sheet) File.WriteAllBytes(Path.Combine(dir, file.path[2]), file.bytes);
        }
        _userTemplates.Clear();
        _userTemplatesLoaded = false;
        PushTemplates(null);
        await PushPageState();
    }

    /// <summary>The open package's comments and views, to the page (null where it holds none).</summary>
    private async Task PushPageState()
    {
        await Js("window.workbenchComments && window.workbenchComments.load(" + JsLiteral(_package?.CommentsJson) + ")");
        await Js("window.workbenchViews && window.workbenchViews.load(" + JsLiteral(_package?.ViewsJson) + ")");
    }

    /// <summary>
    /// Writes the project as a package: to its own file, or where the user says (save as, a project
    /// never saved, one taken in from a 1.0 package). With <paramref name="path"/> no dialog asks.
    /// True once written; the document is then clean and the package is its file.
    /// </summary>
    internal async Task<bool> SaveProject(bool saveAs, string? path = null)
    {
        // A save under way answers for this one too.
        if (_saveDone is not null) return await _saveDone.Task;
        path ??= saveAs ? null : _doc.FilePath;
        path ??= Ask(new SaveFileDialog
        {
            Title = "Save the project",
            Filter = "Workbench project (*" + PackageFormat.ProjectExtension + ")|*" + PackageFormat.ProjectExtension,
            DefaultExt = PackageFormat.ProjectExtension.TrimStart('.'),
            FileName = (_importedName ?? (_doc.FilePath is { } f ? Path.GetFileNameWithoutExtension(f) : "Project")) + PackageFormat.ProjectExtension,
            InitialDirectory = Path.GetDirectoryName(_doc.FilePath ?? _importedPath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        });
        if (path is null) { _quitAfterSave = false; return false; }

        var done = _saveDone = new TaskCompletionSource<bool>();
        bool saved = false;
        string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        try
        {
            // What only the page holds; under no page, or one without them, the package holds none.
            var comments = await JsObject("window.workbenchComments && window.workbenchComments.save()");
            var views = await JsObject("window.workbenchViews && window.workbenchViews.save()");
            var pack = _pack = new ProjectPackageWriter(path, typeof(MainForm).Assembly.GetName().Version!.ToString(3),
                new ProjectInfo(Path.GetFileNameWithoutExtension(path), _projectCreated ?? now, now));
            // A model on disk is copied in; an embedded one from the open package, which is read
            // here on the window's thread, one entry at a time.
            foreach (var m in _doc.Models.ToList())
            {
                using var ifc = m.Source.Kind == ModelSourceKind.Embedded ? _package!.OpenEntry(m.Source.Location) : File.OpenRead(m.Source.Location);
                await Task.Run(() => pack.AddEntry(PackageFormat.EntryNameFor(m.Key), ifc));
            }
            var text = new Dictionary<string, string?>
            {
                [PackageFormat.PipingEntry] = JsonSerializer.Serialize(new { rules = _autoRules, edits = _spoolEdits.Where(e => !e.Value.IsEmpty).ToDictionary(e => e.Key, e => new { moves = e.Value.Moves }) }, PageJson),
                [PackageFormat.WeightsEntry] = _weights?.ToJson(),
                [PackageFormat.CommentsEntry] = comments.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? comments.GetRawText() : null,
                [PackageFormat.ViewsEntry] = views.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? views.GetRawText() : null,
            };
            foreach (var entry in text.Where(t => t.Value is not null)) pack.AddEntry(entry.Key, new UTF8Encoding(false).GetBytes(entry.Value!));
            // This PC's own sheet templates, a folder each.
            if (Directory.Exists(TemplatesFolder))
                foreach (var dir in Directory.GetDirectories(TemplatesFolder))
                    foreach (var file in new[] { SheetFile, TitleBlockFile }.Where(f => File.Exists(Path.Combine(dir, f))))
                        pack.AddEntry(PackageFormat.SheetsFolder + Path.GetFileName(dir) + "/" + file, File.ReadAllBytes(Path.Combine(dir, file)));
            await Task.Run(pack.Complete);
            saved = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            MessageBox.Show(this, "Could not save " + Path.GetFileName(path) + ": " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // A package not completed leaves nothing behind.
            _pack?.Dispose();
            _pack = null;
            _saveDone = null;
        }
        if (saved)
        {
            _doc.FilePath = path;
            _doc.IsDirty = false;
            _importedName = _importedPath = null;
            _projectCreated ??= now;
        }
        done.SetResult(saved);
        if (_quitAfterSave)
        {
            _quitAfterSave = false;
            if (saved) { _forceClose = true; Close(); }
        }
        return saved;
    }

    /// <summary>Unsaved changes are asked about: Yes saves and closes once written, No closes, Cancel stays.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // A batch run closes itself when done: nothing of it is to be kept.
        if (e.Cancel || _forceClose || _batchIsoFile is not null || !_doc.IsDirty) return;
        // A save under way: the window closes once it is written.
        if (_saveDone is not null) { e.Cancel = _quitAfterSave = true; return; }
        string what = _doc.FilePath is { } f ? Path.GetFileName(f) : _importedName ?? "this project";
        switch (_askSaveChanges(what))
        {
            case DialogResult.No:
                return;
            case DialogResult.Yes:
                _quitAfterSave = true;
                BeginInvoke(() => SaveProject(false));
                break;
        }
        e.Cancel = true;
    }
}
