using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using IOPath = System.IO.Path;
using Microsoft.Web.WebView2.Core;

namespace Workbench.App;

/// <summary>
/// The main window.
/// </summary>
public partial class MainForm : Form
{
    private string? _batchIsoFile, _batchIsoOut, _batchIsoTemplates, _batchIsoCorner, _batchIsoRefs;
    private bool _batchIsoEnds, _batchIsoDxf, _batchIsoGray, _batchIsoBlack;
    private string? _lastBcfFolder, _lastCadImportFolder;
    private const string AppName = "Workbench";
    private readonly string[] _startupFiles;
    private readonly string? _viewerFolder;
    private Microsoft.Web.WebView2.WinForms.WebView2 _webView = null!;
    private const string FileHost = "ifcfiles.local";
    private Workbench.Core.Review.ModelDiffResult? _lastDiff;
    private bool _diffRunning;
    private const int MaxDiffItems = 20000;
    private string? _lastIsoFolder;
    private Workbench.Core.Licensing.LicenseManager _licence = null!;
    private string? _lastDenied;
    private bool _denyDialogOpen;
    private const string SelfTestMachine = "AAAA-BBBB-CCCC-DDDD";
    private ECDsa? _stKey;
    private string? _stDir;
    private DateOnly _stToday;
    private ToolStripMenuItem? _miUndo, _miRedo, _miTranslucent;
    private string? _lastPcfFolder, _lastPcfImportFolder;
    private Workbench.Core.Project.ProjectPackageReader? _package;
    private string? _importedName, _importedPath;
    private string? _projectCreated;
    private Workbench.Core.Project.ProjectPackageWriter? _pack;
    private string? _packPath;
    private bool _quitAfterSave;
    private bool _closing, _forceClose;
    private TaskCompletionSource<bool>? _saveDone;
    internal System.Func<string, DialogResult> _askSaveChanges;
    private const string ProjectProgId = "Workbench.Project";
    private bool _selfTest, _inert;
    private string _selfTestReport = "", _selfTestSample = "", _selfTestShots = "";
    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000;
    private const int GWL_EXSTYLE = -20;
    private bool _userTemplatesLoaded;
    private const string SheetFile = "sheet.dxf";
    private const string TitleBlockFile = "titleblock.dxf";
    private bool _spoolsOpen, _spoolsRunning, _spoolsAgain;
    private Workbench.Piping.Spools.AutoSpoolRules _autoRules;
    private Workbench.Core.Weights.WeightsDocument _weights;
    private bool _weightsBusy, _weightsAgain;
    private WeightsComputation _weightsLast;
    private bool _weightsOpen;
    private string? _weightsSelected;
    private const int MaxWeightRows = 200;
    private int _weightsRev;
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(nint hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);
    private async Task RunBatchIsoAsync()
    {
        // The log sits in the output folder, or in the temp folder when none was given, so even
        // the missing --out error below still gets written somewhere.
        string log = IOPath.Combine(_batchIsoOut ?? IOPath.GetTempPath(), "export-iso.log");
        try
        {
            if (!Allowed("iso")) throw new InvalidOperationException(_licence.Check("iso").Reason);
            if (string.IsNullOrEmpty(_batchIsoOut)) throw new InvalidOperationException("--out <folder> is missing");
            Directory.CreateDirectory(_batchIsoOut);
            if (!await WaitFor(async () => await JsBool("!!(window.workbenchWindows && window.workbenchSpools && window.workbenchIso)"), 60000))
                throw new TimeoutException("the page did not start");
            await Task.Delay(1500);
            AddFile(_batchIsoFile);
            if (!await WaitFor(async () => await JsBool("!!document.querySelector('#tree-root .file-row')"), 300000))
                throw new TimeoutException("the model did not load");
            foreach (string f in _batchIsoExtra) AddFile(f);
            await Js("window.workbenchWindows.set('spools', true)");
            if (!await WaitFor(async () => await JsBool("JSON.parse(window.workbenchSpools.state()).spools > 0"), 300000))
                throw new TimeoutException("no spools were found");
            // Wait until every line file has been read, so the frames are known - otherwise reference files imported
            // below match no frame at all (the grid has none yet).
            int frameFiles = _batchIsoExtra.Count(f => Workbench.Piping.Model.ShipGrid.FrameNumberOf(f) is not null);
            // Only extra files whose name gives a frame number are counted. The result of this
            // wait is not checked, so a timeout does not stop the batch: the log line below shows
            // how many frames were actually read.
            if (frameFiles > 0)
                await WaitFor(() => Task.FromResult(_frameExtents.Count >= frameFiles), 300000);
            File.AppendAllText(log, "frames read: " + _frameExtents.Count + " of " + frameFiles
                + ", grid " + (CurrentGrid().HasFrames ? "spacing " + CurrentGrid().FrameSpacingMm.ToString("0.0") + " mm" : "none") + Environment.NewLine);
            if (_batchIsoRefs is not null && Directory.Exists(_batchIsoRefs))
                ImportReferenceFiles(Directory.GetFiles(_batchIsoRefs, "*.csv"));
            await Js("window.workbenchWindows.set('iso', true)");
            await Task.Delay(500);
            string[] templates = string.IsNullOrWhiteSpace(_batchIsoTemplates)
                ? Workbench.Drawing.Sheets.SheetTemplates.All.Select(t => t.Name).ToArray()
                : _batchIsoTemplates.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            foreach (string template in templates)
            {
                await Js("window.workbenchIso.batch(" + JsLiteral(template) + "," + JsLiteral(_batchIsoCorner ?? "TopRight")
                    + "," + (_batchIsoEnds ? "true" : "false") + ")");
                if (!await WaitFor(async () => await JsBool("window.__isoBatch !== null"), 600000))
                    throw new TimeoutException("the 3D views were not taken");
                var r = await JsObject("window.__isoBatch");
                // An error from the page ends the whole run through the catch below. The templates
                // after this one are not exported.
                if (r.TryGetProperty("error", out var je)) throw new InvalidOperationException(je.GetString());
                var req = IsoRequest.From(r);
                // These switches can only turn grayscale and black lines on, never off what the
                // page asked for.
                if (_batchIsoGray) req.Grayscale = true;
                if (_batchIsoBlack) req.BlackLines = true;
                string file = IOPath.Combine(_batchIsoOut, "Isometrics-" + template + "-3D.html");
                var result = await ExportIsoHtmlAsync(file, req);
                File.AppendAllText(log, template + ": " + result.Message + " (" + req.Pictures.Count + " 3D views)" + Environment.NewLine);
                if (_batchIsoDxf)
                {
                    // Beside the HTML, not inside it, so an office without internet still gets the AutoCAD files.
                    var dxf = await ExportIsoDxfAsync(IOPath.Combine(_batchIsoOut, "dxf-" + template), req);
                    File.AppendAllText(log, template + " DXF: " + dxf.Message + Environment.NewLine);
                }
            }
        }
        catch (Exception ex)
        {
            // A log that cannot be written is ignored, so the exit code is still set to 1.
            try { File.AppendAllText(log, "ERROR: " + ex + Environment.NewLine); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            Environment.ExitCode = 1;
        }
        // This is reached on success and on failure alike, so a batch run always closes the window
        // when it is done.
        BeginInvoke(Close);
    }
    /// <summary>Takes the review comments and sends the report, or the BCF, off to the right handler.</summary>
    private void HandleBcfMessage(JsonElement msg)
    {
        // The report needs the comments-report feature, and every other action needs bcf. An
        // unknown action is still checked against bcf, and then the switch below does nothing.
        if (!Require(Str(msg, "action") == "report" ? "comments-report" : "bcf")) return;
        switch (Str(msg, "action"))
        {
            case "export":
            {
                string? comments = Str(msg, "comments");
                // The comments are copied into a string before the call is queued. The
                // JsonDocument behind msg is disposed as soon as OnWebMessage returns, so the
                // queued export must not read msg itself.
                BeginInvoke(() => ExportBcfAsync(null, comments));
                break;
            }
            case "import":
                BeginInvoke(() => ImportBcfAsync(null));
                break;
            case "report":
            {
                string? comments = Str(msg, "comments"), title = Str(msg, "title");
                // The reference frames are optional - an old caller, or a project without a line model, sends none, and
                // the report then locates every comment by 3D point alone, as it always has.
                Workbench.Piping.Model.ShipReferences refs = msg.TryGetProperty("refs", out var r) && r.ValueKind == JsonValueKind.Object
                    ? Workbench.Piping.Model.ShipReferences.FromCsv(Str(r, "frames") ?? "", Str(r, "longitudinals") ?? "", Str(r, "decks") ?? "", Str(r, "zones") ?? "")
                    : Workbench.Piping.Model.ShipReferences.Empty;
                // Which pipes overlap, with their depth - from the page, which is the only place that holds the 3D model
                // the boxes are built from. Left out entirely when the caller has none (an old page, or one where the
                // analysis has been switched off), so the report still builds and simply says it had no check to do.
                Workbench.Core.Review.CollisionSummary? collisions = msg.TryGetProperty("collisions", out var col) && col.ValueKind == JsonValueKind.Object && Allowed("collisions")
                    ? ReadCollisions(col) : null;
                // refs and collisions are both built above, while msg is still alive. Only plain
                // .NET values cross into the queued export.
                BeginInvoke(() => ExportReviewReportAsync(null, comments, title, refs, collisions));
                break;
            }
        }
    }
    /// <summary>The collision summary the page sends with the report (see <c>front/js/collisions.js</c>, <c>summary()</c>), read into countable .NET terms - the .NET side
    /// does not re-run the analysis, it takes what the page already computed.</summary>
    internal static Workbench.Core.Review.CollisionSummary? ReadCollisions(JsonElement col)
    {
        // A count that is missing, not a number, or outside the int range reads as 0.
        int Int(string name) => col.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
        var rows = new System.Collections.Generic.List<Workbench.Core.Review.CollisionRow>();
        if (col.TryGetProperty("rows", out var r) && r.ValueKind == JsonValueKind.Array)
            foreach (var x in r.EnumerateArray())
            {
                // A missing or non-string field reads as an empty string, so a row is never
                // dropped for a missing name.
                string S(string name) => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
                // Entries that are not objects are skipped without a warning.
                if (x.ValueKind != JsonValueKind.Object) continue;
                // A missing depth is NaN rather than 0, so it stays apart from a real zero depth.
                double depth = x.TryGetProperty("depth", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : double.NaN;
                // Only a literal true marks a duplicate; anything else counts as false.
                bool dup = x.TryGetProperty("dup", out var dd) && dd.ValueKind == JsonValueKind.True;
                rows.Add(new Workbench.Core.Review.CollisionRow(S("a"), S("fa"), S("b"), S("fb"), S("sev"), depth, dup));
            }
        return new Workbench.Core.Review.CollisionSummary(Int("pieces"), Int("max"), Int("slight"), Int("none"), Int("duplicates"), rows);
    }
    /// <summary>Makes the BCF bytes from the comments' JSON, and says how many topics it holds, so the caller can tell an
    /// empty export from one that did something. No dialog, no file - so the export can be tested on its own bytes.</summary>
    internal static (byte[] Data, int Topics) BuildBcf(string commentsJson)
    {
        var topics = Workbench.Core.Review.BcfExchange.FromCommentsJson(commentsJson);
        using var ms = new MemoryStream();
        Workbench.Core.Review.Bcf.Write(ms, topics);
        // The stream is read out after Write has finished and before the using disposes it.
        return (ms.ToArray(), topics.Count);
    }
    /// <summary>Reads a BCF, and hands back the workbench-shaped comments as JSON, the topic count, and anything that
    /// could not be read - so the caller can say how many issues came in, and about the rest.</summary>
    internal static (string Json, int Topics, System.Collections.Generic.List<string> Warnings) ReadBcf(System.IO.Stream file)
    {
        var warnings = new System.Collections.Generic.List<string>();
        var topics = Workbench.Core.Review.Bcf.Read(file, warnings);
        return (Workbench.Core.Review.BcfExchange.ToCommentsJson(topics), topics.Count, warnings);
    }
    /// <summary>The HTML of the review report for the comments the page sends - the report itself is formatted in Core.
    /// Each comment on a pipe is placed by the centre of that pipe's ports, which the spool data carries.</summary>
    /// <remarks>Internal rather than private, so the tests can run it over the same inputs the page would send.</remarks>
    /// <param name="refs">The reference frames the deck arrives in - the ship's own frame numbering. Empty where there is no
    /// line model to take them from; then every comment is located by its 3D point alone, as it always has been.</param>
    internal string BuildReviewReport(string? commentsJson, string? title, Workbench.Piping.Model.ShipReferences refs, Workbench.Core.Review.CollisionSummary? collisions = null)
    {
        var grid = CurrentGrid();
        // A null comments string is read as an empty object, and a blank title becomes "Review".
        return Workbench.Core.Review.CommentsReport.Build(commentsJson ?? "{}", string.IsNullOrWhiteSpace(title) ? "Review" : title!,
            // Frame and deck where the model gives them, the metres otherwise.
            (piece, model, p) =>
            {
                // The pipe is worked out where there is one, not where a comment was dropped on it - the comment's own
                // point sits on the surface, a pipe's radius from its centreline.
                var c = piece.Length == 0 ? null : _spoolSources.Values.Select(v => v.Network.Components.FirstOrDefault(c => c.Id == piece)).FirstOrDefault(c => c is not null);
                if (c is not null && c.Ports.Count > 0)
                {
                    // The pipe's centre is the mean of its port points. For example, ports at
                    // (0,0,0) and (2,0,0) give (1,0,0).
                    var axis = c.Ports.Select(x => x.Point).Aggregate((a, b) => a + b) * (1.0 / c.Ports.Count);
                    var placed = grid.Describe(axis, refs);
                    // When the grid can place the point nowhere, the comment falls through to
                    // plain metres.
                    if (placed.Count > 0) return string.Join(" / ", placed);
                }
                // Invariant culture keeps a decimal point whatever the PC's locale. For example,
                // 1.5, 2 and 0.125 give "1.5, 2, 0.125 m".
                return string.Join(", ", p.Select(v => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))) + " m";
            },
            collisions: collisions);
    }
    private async Task ExportReviewReportAsync(string? path, string? commentsJson, string? title, Workbench.Piping.Model.ShipReferences refs, Workbench.Core.Review.CollisionSummary? collisions = null)
    {
        try
        {
            string report = BuildReviewReport(commentsJson, title, refs, collisions);
            if (path is null)
            {
                using var dlg = new SaveFileDialog
                {
                    Title = "Save the review report",
                    Filter = "HTML (*.html)|*.html",
                    DefaultExt = "html",
                    FileName = "review.html",
                    InitialDirectory = _lastBcfFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
                // The folder is remembered, and shared with the BCF export and import dialogs.
                _lastBcfFolder = IOPath.GetDirectoryName(path);
            }
            // UTF-8 without a byte order mark.
            File.WriteAllText(path, report, new UTF8Encoding(false));
            await Js("window.workbenchComments && window.workbenchComments.notice(" + JsLiteral("Review report written to " + IOPath.GetFileName(path) + " (open it in a browser to print it to PDF).") + ")");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            await Js("window.workbenchComments && window.workbenchComments.notice(" + JsLiteral("Could not write the report: " + ex.Message) + ")");
        }
    }
    /// <summary>Writes the page's comments out as a BCF 2.1 file, for other BIM programs to read.</summary>
    private async Task ExportBcfAsync(string? path, string? commentsJson)
    {
        try
        {
            var (data, topics) = BuildBcf(commentsJson ?? "{}");
            // With no topics, no dialog opens and no file is written; the page is only told.
            if (topics == 0) { await Js("window.workbenchComments && window.workbenchComments.notice('There are no comments to export.')"); return; }
            if (path is null)
            {
                using var dlg = new SaveFileDialog
                {
                    Title = "Export the comments as BCF",
                    Filter = "BCF (*.bcf;*.bcfzip)|*.bcf;*.bcfzip",
                    DefaultExt = "bcf",
                    FileName = "comments.bcf",
                    InitialDirectory = _lastBcfFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
                _lastBcfFolder = IOPath.GetDirectoryName(path);
            }
            File.WriteAllBytes(path, data);
            await Js("window.workbenchComments && window.workbenchComments.notice(" + JsLiteral(topics + " comment(s) exported to " + IOPath.GetFileName(path) + " (BCF 2.1).") + ")");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            await Js("window.workbenchComments && window.workbenchComments.notice(" + JsLiteral("Could not export the comments: " + ex.Message) + ")");
        }
    }
    /// <summary>Takes a BCF in - into the page, which already has the fly-to-the-issue and save-with-the-project.</summary>
    private async Task ImportBcfAsync(string? path)
    {
        try
        {
            if (path is null)
            {
                using var dlg = new OpenFileDialog
                {
                    Title = "Import comments from a BCF file",
                    Filter = "BCF (*.bcf;*.bcfzip)|*.bcf;*.bcfzip|All files (*.*)|*.*",
                    InitialDirectory = _lastBcfFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
                _lastBcfFolder = IOPath.GetDirectoryName(path);
            }
            string json;
            int topics;
            System.Collections.Generic.List<string> warnings;
            // The file is closed before the page is called, so it is not held open while the page
            // merges.
            using (var file = File.OpenRead(path))
                (json, topics, warnings) = ReadBcf(file);
            string note = IOPath.GetFileName(path) + ": " + topics + " issue(s) read"
                + (warnings.Count > 0 ? ", " + warnings.Count + " not read (" + warnings[0] + ")" : "") + ".";
            await Js("window.sc2ifcMergeComments(" + JsLiteral(json) + ", " + JsLiteral(note) + ")");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            await Js("window.workbenchComments && window.workbenchComments.notice(" + JsLiteral("Could not import the BCF file: " + ex.Message) + ")");
        }
    }
    /// <summary>Another launch of one of this program's editions hands the project it was given here.</summary>
    /// <remarks>From the listener thread, so it has to reach the window by the right thread; if the window has no handle
    /// yet, the files wait until it is up.</remarks>
    public void OpenFromOtherInstance(string[] files)
    {
        // The handle check and the Add share the lock with FlushLaunchesReceivedEarly. A launch
        // that arrives just as the handle is created then lands either in the list before it is
        // flushed, or on the BeginInvoke path, never in between.
        lock (_fromOtherLaunches)
        {
            if (!IsHandleCreated) { _fromOtherLaunches.Add(files); return; }
        }
        BeginInvoke(() => OpenFromOtherInstanceAsync(files));
    }
    /// <summary>The launches that arrived before the window had a handle - they ask for a window the caller is about to go
    /// looking for, so they wait until it is up rather than being dropped.</summary>
    private void FlushLaunchesReceivedEarly()
    {
        string[][] waiting;
        // The list is copied and cleared under the lock, and opened outside it. A new launch
        // arriving meanwhile is not blocked by the file opening.
        lock (_fromOtherLaunches) { waiting = _fromOtherLaunches.ToArray(); _fromOtherLaunches.Clear(); }
        foreach (var files in waiting) OpenFromOtherInstanceAsync(files);
    }
    /// <summary>Brings the window forward, unless it runs inert, and opens the files another launch handed over.</summary>
    internal async Task OpenFromOtherInstanceAsync(string[] files)
    {
        // A launch handed over while the window is closing is dropped.
        if (IsDisposed) return;
        // An inert window opens the files without coming forward.
        if (!_inert)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            Native.BringToForeground(Handle);
        }
        await OpenStartupFilesAsync(files);
    }
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonDocument doc;
        // A message that is not valid JSON is ignored without any notice.
        try { doc = JsonDocument.Parse(e.WebMessageAsJson); }
        catch (JsonException) { return; }
        using (doc)
        {
            var msg = doc.RootElement;
            if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("type", out var t)) return;
            switch (t.GetString())
            {
                case "window":
                {
                    string? id = Str(msg, "id");
                    bool open = msg.TryGetProperty("open", out var o) && o.GetBoolean();
                    // A window the licence does not allow is closed again instead of being ticked
                    // in the menu.
                    if (open && !WindowAllowed(id))
                    {
                        CloseDeniedWindow(id, toolbarSubmenu: false);
                        break;
                    }
                    SetWindowChecked(id, open);
                    if (id == "spools") SpoolsWindowChanged(open);
                    if (id == "weights") WeightsWindowChanged(open);
                    break;
                }
                case "windows":
                    if (!msg.TryGetProperty("state", out var state) || state.ValueKind != JsonValueKind.Object) break;
                    foreach (var entry in state.EnumerateObject())
                    {
                        // Only a literal true counts as open.
                        bool open = entry.Value.ValueKind == JsonValueKind.True;
                        if (open && !WindowAllowed(entry.Name)) { CloseDeniedWindow(entry.Name, toolbarSubmenu: true); continue; }
                        SetWindowChecked(entry.Name, open);
                        if (entry.Name == "spools") SpoolsWindowChanged(open);
                        if (entry.Name == "weights") WeightsWindowChanged(open);
                    }
                    break;
                case "files":
                    HandleFilesMessage(msg);
                    break;
                case "spools":
                    HandleSpoolsMessage(msg);
                    break;
                case "iso":
                    HandleIsoMessage(msg);
                    break;
                case "bcf":
                    HandleBcfMessage(msg);
                    break;
                case "diff":
                    HandleDiffMessage(msg);
                    break;
                case "weights":
                    HandleWeightsMessage(msg);
                    break;
                case "cadio":
                    HandleCadioMessage(msg);
                    break;
                case "shortcut":
                    HandleShortcut(Str(msg, "name"));
                    break;
                case "ready":
                    PushFileList();
                    PushTemplates(null);   // factory templates, then this PC's own - as soon as its store has been read
                    PushLicence();
                    PushPageState();
                    // TrySetResult, because the page can send ready more than once and a second
                    // SetResult would throw.
                    _pageReady!.TrySetResult(true);
                    break;
            }
        }
    }
    /// <summary>
    /// Null for a missing field or for one that is not a string.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private void SetWindowChecked(string? id, bool open)
    {
        if (id is not null && _windowItems.TryGetValue(id, out var item) && item.Checked != open)
            item.Checked = open;
    }
    private void HandleFilesMessage(JsonElement msg)
    {
        switch (Str(msg, "action"))
        {
            case "add":
                BeginInvoke(AddFilesDialog);
                break;
            case "clear":
                // The models are copied first, so removing them does not change the collection
                // being read.
                _doc.RemoveModels(_doc.Models.ToArray());
                break;
            case "remove" when msg.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array:
                RemoveModelsByKey(keys.EnumerateArray().Select(k => k.GetString()!).ToList());
                break;
            case "visible":
                if (_doc.Find(Str(msg, "key")) is { } m && msg.TryGetProperty("visible", out var vis))
                    _doc.SetVisible(m, vis.GetBoolean());
                break;
        }
    }
    /// <summary>The keyboard shortcuts the page passes on.</summary>
    private void HandleShortcut(string? name)
    {
        switch (name)
        {
            // Dialogs and saving are queued so that the web message handler returns first. Undo,
            // redo and fit run at once.
            case "add": BeginInvoke(AddFilesDialog); break;
            case "open": BeginInvoke(OpenProjectDialog); break;
            case "save": BeginInvoke(() => SaveProject(false)); break;
            case "saveas": BeginInvoke(() => SaveProject(true)); break;
            case "undo": _doc.History.Undo(); break;
            case "redo": _doc.History.Redo(); break;
            case "fit": FitAll(); break;
            case "translucent": _miTranslucent!.PerformClick(); break;
        }
    }
}
