/*
 * Builds an array of asynchronous probes that each pass a script expression to a helper and report
 * whether the page shows one expected condition. Some probes test the DOM directly, while others
 * read a script state object as a JsonElement and inspect it with System.Text.Json. The ids
 * argument is captured by the probe that requires every listed window to be open.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Workbench.App;

public partial class MainForm : Form
{
    // Probes run against the web view; each resolves to true when the page is in the expected state.
    private Func<Task<bool>>[] UiProbes(string[] ids) => new Func<Task<bool>>[]
    {
        async () => await JsBool("typeof window.__colN === 'number'"),
        async () => await JsValue("document.querySelectorAll('#files-list .frow').length") == "1",
        async () => await JsBool("!!document.querySelector('#files-list .empty-hint')"),
        async () =>
        {
            // The state object is stringified in the page so it can be read here as a JsonElement
            // keyed by window id.
            JsonElement s = await JsObject("JSON.stringify(window.workbenchWindows.state())");
            // A window counts as open only when its property is literally true; a missing id or a
            // non-boolean value fails the probe, and an empty ids array passes.
            return ids.All(id => s.TryGetProperty(id, out JsonElement open) && open.ValueKind == JsonValueKind.True);
        },
        async () =>
        {
            JsonElement s = await JsObject("JSON.stringify(window.workbenchWindows.state())");
            // Passes only when every window property is boolean false; an empty state object also
            // passes, since All over no items is true.
            return s.EnumerateObject().All(pr => pr.Value.ValueKind == JsonValueKind.False);
        },
        async () => await JsBool("!!document.querySelector('#tree-root .file-row')"),
        async () => await JsBool("document.querySelector('#files-list .frow input').checked"),
        async () => await JsBool("(function () { var s = JSON.parse(window.workbenchWeights.state()); return s.has && s.lightship[0] > 0; })()"),
        async () => await JsBool("document.querySelectorAll('#report-window-body .report-section-row').length > 0"),
        async () => await JsBool("!!document.getElementById('prod-rate-cut') && !document.getElementById('win-production').hidden"),
        async () => await JsBool("window.__reportGen !== undefined && window.__reportGen !== null"),
        async () =>
        {
            // workbenchWeights.state() is passed without JSON.stringify because another probe
            // parses its result with JSON.parse, so it already yields JSON text.
            JsonElement s = await JsObject("window.workbenchWeights.state()");
            // Expects exactly one condition whose third element, index 2, is the string "Green"; a
            // number or object there makes GetString throw instead of returning false.
            return s.GetProperty("conditions").GetArrayLength() == 1
                && s.GetProperty("conditions")[0][2].GetString() == "Green";
        },
        async () =>
        {
            JsonElement s = await JsObject("window.workbenchWeights.state()");
            // Same check as the previous probe but requires "Red", so the two probes tell the two
            // condition states apart.
            return s.GetProperty("conditions").GetArrayLength() == 1
                && s.GetProperty("conditions")[0][2].GetString() == "Red";
        },
        async () =>
            (await JsObject("window.workbenchWeights.state()")).GetProperty("list").ValueKind == JsonValueKind.Array
            && (await JsObject("window.workbenchWeights.state()")).GetProperty("list")[1].GetInt32() > 0,
        async () => (await JsObject("window.workbenchWeights.state()")).GetProperty("selected").ValueKind == JsonValueKind.Array,
        async () => await JsBool("JSON.parse(window.workbenchSpools.state()).spools > 0"),
    };
}
