/*
 * Builds the delegates a self-test runs as steps and checks: actions that send script to the page
 * through Js, and conditions read back through JsBool, form fields or the file system. Menu and
 * window predicates compare item labels, menu checks or DefaultOpen against given values. Nothing
 * runs until a returned delegate is invoked.
 */
using System.Globalization;
using System.Text.Json;

namespace Workbench.App;

public partial class MainForm : Form
{
    private Func<Task> HideAllWindowsStep() => async () => await Js("window.workbenchWindows.hideAll()");

    private Func<Task<bool>> HasSpools() =>
        async () => await JsBool("JSON.parse(window.workbenchSpools.state()).spools > 0");

    /// <summary>
    /// cams[i] needs numeric az, el and f, and lookAt runs only when both nx and ny exist.
    /// Invariant culture keeps a decimal comma out of the script, and the step ends with a 700 ms
    /// wait.
    /// </summary>
    private Func<int, Task> ShowCamera(JsonElement[] cams) => async i =>
    {
        JsonElement cam = cams[i];
        await Js("window.workbenchSample.fit()");
        await Js("window.workbenchSample.orbit("
            + cam.GetProperty("az").GetDouble().ToString(CultureInfo.InvariantCulture) + ","
            + cam.GetProperty("el").GetDouble().ToString(CultureInfo.InvariantCulture) + ","
            + cam.GetProperty("f").GetDouble().ToString(CultureInfo.InvariantCulture) + ")");
        if (cam.TryGetProperty("nx", out JsonElement nx) && cam.TryGetProperty("ny", out JsonElement ny))
        {
            await Js("window.workbenchSample.lookAt("
                + nx.GetDouble().ToString(CultureInfo.InvariantCulture) + ","
                + ny.GetDouble().ToString(CultureInfo.InvariantCulture) + ")");
        }
        await Task.Delay(700);
    };

    private Func<Task<bool>> HasIsoDrawing() =>
        async () => await JsBool("!!document.querySelector('#win-iso svg')");

    /// <summary>
    /// True only once _pack is null as well, so an existing file alone does not pass.
    /// </summary>
    private Func<Task<bool>> PackWritten(string outPath) =>
        () => Task.FromResult(_pack is null && File.Exists(outPath));

    private static Func<ToolStripMenuItem, bool> MenuNamed(string top) =>
        i => MenuLabel(i.Text) == top;

    private static Func<ToolStripMenuItem, bool> MenuContaining(string containing) =>
        i => MenuLabel(i.Text).Contains(containing);

    /// <summary>
    /// state needs a boolean property for each id checked, or GetProperty throws.
    /// </summary>
    private Func<string, bool> MatchesWindowItem(JsonElement state) =>
        id => state.GetProperty(id).GetBoolean() == _windowItems[id].Checked;

    private static Func<string, bool> MatchesDefaultOpen(JsonElement state) =>
        id => state.GetProperty(id).GetBoolean() == DefaultOpen.Contains(id);

    /// <summary>
    /// Both checks read Models[0], so the document must hold at least one model.
    /// </summary>
    private Func<Task<bool>> FirstModelHidden() => () => Task.FromResult(!_doc.Models[0].Visible);

    private Func<Task<bool>> FirstModelShown() => () => Task.FromResult(_doc.Models[0].Visible);
}
