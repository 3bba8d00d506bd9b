using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Workbench.Core.Documents;
using Workbench.Core.Licensing;

namespace Workbench.App;

// Start-up: the window, its menus, the web view and the bridge to the page, and the licence.
public partial class MainForm : Form
{
    private readonly WorkbenchDocument _doc = new();
    private readonly Dictionary<string, ToolStripMenuItem> _windowItems = new();
    private readonly List<string[]> _fromOtherLaunches = new();
    private TaskCompletionSource<bool>? _pageReady;

    /// <param name="startupFiles">The command line: the files to open once the window is up.</param>
    /// <param name="licence">Where the licence is read; the user's own when not given.</param>
    internal MainForm(string[] startupFiles, LicenseManager? licence = null)
    {
        _startupFiles = startupFiles;
        _viewerFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front");
        _licence = licence ?? AppLicence.CreateDefault();
        _askSaveChanges = what => MessageBox.Show(this, "Save the changes to " + what + "?", AppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        _weights = Workbench.Core.Weights.WeightsDocument.CreateDefault();
        _autoRules = new Workbench.Piping.Spools.AutoSpoolRules();
        _webView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        Text = AppName;
        ClientSize = new Size(1280, 800);
        BackColor = MenuColors.Bar;
        Controls.Add(_webView);
        Controls.Add(MainMenuStrip = BuildMenu());
        _doc.Changed += (_, _) =>
        {
            _miUndo!.Enabled = _doc.History.CanUndo;
            _miRedo!.Enabled = _doc.History.CanRedo;
            PushFileList();
            SpoolModelsChanged();
            WeightsModelsChanged();
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        DarkTitleBar.Apply(this);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        await SetUpWebViewAsync();
        await OpenStartupFilesAsync(_startupFiles);
        FlushLaunchesReceivedEarly();
    }

    private MenuStrip BuildMenu()
    {
        var renderer = MenuColors.Renderer();
        ToolStripMenuItem Item(string text, Action click, Keys keys = Keys.None)
        {
            var item = new ToolStripMenuItem(text) { ShortcutKeys = keys, ForeColor = MenuColors.Text };
            item.Click += (_, _) => click();
            return item;
        }
        ToolStripMenuItem Menu(string text, params ToolStripItem[] items)
        {
            var menu = new ToolStripMenuItem(text) { ForeColor = MenuColors.Text };
            menu.DropDown.Renderer = renderer;
            menu.DropDownItems.AddRange(items);
            return menu;
        }
        _miUndo = Item("&Undo", () => HandleShortcut("undo"), Keys.Control | Keys.Z);
        _miRedo = Item("&Redo", () => HandleShortcut("redo"), Keys.Control | Keys.Y);
        _miUndo.Enabled = _miRedo.Enabled = false;
        _miTranslucent = new ToolStripMenuItem("&Translucent") { CheckOnClick = true, ForeColor = MenuColors.Text };
        _miTranslucent.CheckedChanged += (_, _) => Js("window.workbenchViewer && window.workbenchViewer.translucent(" + (_miTranslucent.Checked ? "true" : "false") + ")");

        var windows = Menu("&Windows");
        // One section per group, in the order the groups first appear.
        var all = PanelWindows.Concat(PopupWindows).ToArray();
        foreach (var group in all.Select(w => w[2]).Distinct())
        {
            if (windows.DropDownItems.Count > 0) windows.DropDownItems.Add(new ToolStripSeparator());
            foreach (var w in all.Where(InGroup(group)))
            {
                string id = w[0];
                var item = Item(w[1], () => ToggleWindow(id));
                item.Checked = DefaultOpen.Contains(id);
                _windowItems[id] = item;
                windows.DropDownItems.Add(item);
            }
        }

        var association = Item("Open .workbench files with " + AppName, ToggleFileAssociation);
        var help = Menu("&Help", Item("&Licence...", ShowLicence), association, new ToolStripSeparator(), Item("&About " + AppName, ShowAbout));
        help.DropDownOpening += (_, _) =>
        {
            try { association.Checked = FileAssociation.IsAssociated(Workbench.Core.Project.PackageFormat.ProjectExtension, ProjectProgId, Application.ExecutablePath); }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { association.Checked = false; }
        };

        var strip = new MenuStrip { BackColor = MenuColors.Bar, ForeColor = MenuColors.Text, Renderer = renderer };
        strip.Items.AddRange(new ToolStripItem[]
        {
            Menu("&File",
                Item("&Add files...", () => HandleShortcut("add"), Keys.Control | Keys.O),
                Item("&Open project...", () => HandleShortcut("open"), Keys.Control | Keys.Shift | Keys.O),
                new ToolStripSeparator(),
                Item("&Save", () => HandleShortcut("save"), Keys.Control | Keys.S),
                Item("Save &as...", () => HandleShortcut("saveas"), Keys.Control | Keys.Shift | Keys.S),
                new ToolStripSeparator(),
                Item("E&xit", Close)),
            Menu("&Edit", _miUndo, _miRedo),
            Menu("&View", Item("&Fit all", () => HandleShortcut("fit")), _miTranslucent),
            windows,
            help,
        });
        return strip;
    }

    /// <summary>
    /// Matches on the third column, so each row needs at least three entries.
    /// </summary>
    private static Func<string[], bool> InGroup(string group) => w => w[2] == group;

    /// <summary>A menu click opens or closes the page window; a Pro window the licence does not allow stays closed.</summary>
    private void ToggleWindow(string id)
    {
        bool open = !_windowItems[id].Checked;
        if (open && !WindowAllowed(id)) { Require(WindowFeatures[id]); return; }
        SetWindowChecked(id, open);
        Js("window.workbenchWindows && window.workbenchWindows.set(" + JsLiteral(id) + ", " + (open ? "true" : "false") + ")");
    }

    private bool WindowAllowed(string? id) => id is null || !WindowFeatures.TryGetValue(id, out var feature) || Allowed(feature);

    /// <summary>
    /// The page opened a window the licence does not allow: it is closed again, its item stays
    /// unticked, and the user is told why once the message has been handled. The same whether it
    /// came as one window or in the state the page's toolbar submenu sends.
    /// </summary>
    private void CloseDeniedWindow(string? id, bool toolbarSubmenu)
    {
        if (id is null) return;
        SetWindowChecked(id, false);
        Js("window.workbenchWindows && window.workbenchWindows.set(" + JsLiteral(id) + ", false)");
        BeginInvoke(() => Require(WindowFeatures[id]));
    }

    private bool Allowed(string feature) => _licence.Check(feature).Allowed;

    /// <summary>Whether the feature may run; if not, the user is told why, once for the same refusal and one box at a time.</summary>
    private bool Require(string feature)
    {
        var access = _licence.Check(feature);
        if (access.Allowed) { _lastDenied = null; return true; }
        if (_denyDialogOpen || _lastDenied == feature) return false;
        _lastDenied = feature;
        _denyDialogOpen = true;
        try { MessageBox.Show(this, access.Reason + "\n\nHelp > Licence shows what this licence includes.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        finally { _denyDialogOpen = false; }
        return false;
    }

    private void PushLicence()
    {
        var s = _licence.Status;
        var features = LicenseFeatures.AllPro.ToDictionary(f => f, f => s.Allows(f));
        Js("window.workbenchLicence && window.workbenchLicence.set(" + JsonSerializer.Serialize(new { state = s.State.ToString(), message = s.Message, features }) + ")");
    }

    /// <summary>After a licence is installed or removed: the page is told, and windows no longer allowed are closed.</summary>
    private void OnLicenceChanged()
    {
        _lastDenied = null;
        PushLicence();
        foreach (var id in _windowItems.Where(w => w.Value.Checked && !WindowAllowed(w.Key)).Select(w => w.Key).ToList())
        {
            SetWindowChecked(id, false);
            Js("window.workbenchWindows && window.workbenchWindows.set(" + JsLiteral(id) + ", false)");
        }
        // The reading behind them stops here, not only once the page says its windows closed.
        if (!WindowAllowed("spools")) SpoolsWindowChanged(false);
        if (!WindowAllowed("weights")) WeightsWindowChanged(false);
    }

    private void ShowLicence()
    {
        using var form = new LicenceForm(_licence);
        form.LicenceChanged += (_, _) => OnLicenceChanged();
        form.ShowDialog(this);
    }

    private void ShowAbout()
    {
        using var form = new AboutForm { LicenceLine = _licence.Status.Message };
        form.ShowDialog(this);
    }

    /// <summary>Makes this program the opener of .workbench files for this user, or stops it being one; asks first when another program has them.</summary>
    private void ToggleFileAssociation()
    {
        string ext = Workbench.Core.Project.PackageFormat.ProjectExtension;
        try
        {
            if (FileAssociation.IsAssociated(ext, ProjectProgId, Application.ExecutablePath))
            {
                FileAssociation.Remove(ext, ProjectProgId);
                return;
            }
            if (FileAssociation.CurrentHandler(ext, ProjectProgId) is { } other
                && MessageBox.Show(this, ext + " files now open with " + other + ".\n\nOpen them with " + AppName + " instead?", AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            FileAssociation.Associate(ext, ProjectProgId, AppName + " project", Application.ExecutablePath);
        }
        // The registry is written; only telling the Windows shell fails where there is no shell32 (Mono).
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        // ArgumentException: Mono's registry takes no value of kind None, which the Open With entry is.
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException or ArgumentException)
        {
            MessageBox.Show(this, "The file association could not be changed: " + e.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>The page in the viewer folder, served under <see cref="FileHost"/>, and its messages.</summary>
    private async Task SetUpWebViewAsync()
    {
        _pageReady = new TaskCompletionSource<bool>();
        await _webView.EnsureCoreWebView2Async();
        _webView.CoreWebView2!.WebMessageReceived += OnWebMessage;
        _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(FileHost, _viewerFolder!, CoreWebView2HostResourceAccessKind.Allow);
        _webView.Source = new Uri("https://" + FileHost + "/index.html");
    }

    /// <summary>Runs a script in the page; its value as JSON text. Before the page is set up nothing runs and the answer is "null": the page asks for the state when it is ready.</summary>
    private Task<string> Js(string script) => _webView.CoreWebView2 is null ? Task.FromResult("null") : _webView.ExecuteScriptAsync(script);

    private async Task<bool> JsBool(string script) => await Js(script) == "true";

    /// <summary>The script's value as JSON; a value that is itself JSON text (a state() string, JSON.stringify) is read as well.</summary>
    private async Task<JsonElement> JsObject(string script)
    {
        using var doc = JsonDocument.Parse(await Js(script));
        if (doc.RootElement.ValueKind != JsonValueKind.String) return doc.RootElement.Clone();
        using var inner = JsonDocument.Parse(doc.RootElement.GetString()!);
        return inner.RootElement.Clone();
    }

    /// <summary>The text as a script string literal.</summary>
    private static string JsLiteral(string? text) => JsonSerializer.Serialize(text);

    /// <summary>A line in the notice bar of a page window: <c>window.workbench{window}.notice(text)</c>.</summary>
    private Task<string> Notice(string window, string text) => Js("window.workbench" + window + " && window.workbench" + window + ".notice(" + JsLiteral(text) + ")");

    /// <summary>The file chosen in the dialog, or null when it is cancelled.</summary>
    private string? Ask(FileDialog dlg)
    {
        using (dlg) return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>Asks again every quarter second until the condition holds (true) or the time is up (false).</summary>
    private static async Task<bool> WaitFor(Func<Task<bool>> condition, int timeoutMs)
    {
        var clock = Stopwatch.StartNew();
        while (!await condition())
        {
            if (clock.ElapsedMilliseconds >= timeoutMs) return false;
            await Task.Delay(250);
        }
        return true;
    }
}
