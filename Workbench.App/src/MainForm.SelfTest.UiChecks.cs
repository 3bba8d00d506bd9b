/*
 * Asynchronous checks that query the page hosted in WebView2 through the bridge's script helpers,
 * each returning true when the page matches an expected condition. Most evaluate a JavaScript
 * expression with JsBool, either counting DOM elements by selector or reading fields of the JSON
 * string returned by the page's spools or iso state() functions. A few read a parsed object
 * through JsObject, or ask the bridge whether named popup windows are open.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Workbench.Core;

namespace Workbench.App;

public partial class MainForm : Form
{
    private sealed partial class UiChecks
    {
        internal async Task<bool> OutfittingWeightGroupListed()
        {
            // The state comes back as a parsed JSON object whose groups property is an array of
            // positional arrays, not objects with named fields.
            var state = await this.bridge.JsObject("window.workbenchWeights.state()");
            return state.GetProperty("groups").EnumerateArray().Any(group =>
            {
                // A group passes when its first entry is the text "Outfitting", its second is
                // exactly 1 and its third is within 0.01 of 1000, so 999.995 passes and 1000.02
                // fails.
                return group[0].GetString() == "Outfitting"
                    && group[1].GetInt32() == 1
                    && Math.Abs(group[2].GetDouble() - 1000d) < 0.01;
            });
        }

        internal async Task<bool> SpoolRowsListed()
        {
            return await this.bridge.JsBool("document.querySelectorAll('#spools-list tr.srow').length > 0");
        }

        internal async Task<bool> SpoolSelectedAndPainted()
        {
            // state() returns a JSON string, so each reference parses a fresh call, and both
            // selected and painted are read from their own calls.
            return await this.bridge.JsBool("JSON.parse(window.workbenchSpools.state()).selected !== null && JSON.parse(window.workbenchSpools.state()).painted > 0");
        }

        internal async Task<bool> SpoolColourOn()
        {
            return await this.bridge.JsBool("JSON.parse(window.workbenchSpools.state()).colour === true");
        }

        internal async Task<bool> SpoolsIsolated()
        {
            // Isolation holds only when at least one key is isolated and the visible count equals
            // that number, for example 3 isolated and 3 visible.
            return await this.bridge.JsBool("JSON.parse(window.workbenchSpools.state()).isolatedKeys > 0 && JSON.parse(window.workbenchSpools.state()).visible === JSON.parse(window.workbenchSpools.state()).isolatedKeys");
        }

        internal async Task<bool> SpoolIsolationCleared()
        {
            // Cleared means no isolated keys remain and every element is visible again, so visible
            // must equal total.
            return await this.bridge.JsBool("JSON.parse(window.workbenchSpools.state()).isolatedKeys === 0 && JSON.parse(window.workbenchSpools.state()).visible === JSON.parse(window.workbenchSpools.state()).total");
        }

        internal async Task<bool> IsoProportional()
        {
            return await this.bridge.JsBool("JSON.parse(window.workbenchIso.state()).mode === 'Proportional'");
        }

        internal async Task<bool> IsoBalloonsDrawn()
        {
            return await this.bridge.JsBool("document.querySelectorAll('#iso-canvas #layer-BALLOONS circle').length > 0");
        }

        internal async Task<bool> IsoWeldNumbersDrawn()
        {
            return await this.bridge.JsBool("document.querySelectorAll('#iso-canvas #layer-WELDNUMBERS text').length > 0");
        }

        internal async Task<bool> IsoDimensionsDrawn()
        {
            return await this.bridge.JsBool("document.querySelectorAll('#iso-canvas #layer-DIMENSIONS text').length > 0");
        }

        internal async Task<bool> IsoSchematicWithHandles()
        {
            return await this.bridge.JsBool("JSON.parse(window.workbenchIso.state()).mode === 'Schematic' && JSON.parse(window.workbenchIso.state()).handles > 0");
        }

        internal async Task<bool> PopupWindowsClosed()
        {
            // The && operators short-circuit, so once one window reports open the remaining
            // windows are not queried.
            return !await this.bridge.WindowOpen("views")
                && !await this.bridge.WindowOpen("comments")
                && !await this.bridge.WindowOpen("weight");
        }

        internal async Task<bool> IsoLabelInfoAvailable()
        {
            var info = await this.bridge.JsObject("window.workbenchIso.labelInfo()");
            // Only a JSON object passes, so null, an array or a string from labelInfo() fails the
            // check.
            return info.ValueKind == JsonValueKind.Object;
        }

        internal async Task<bool> IsoHasDrawing()
        {
            return await this.bridge.JsBool("JSON.parse(window.workbenchIso.state()).has === true");
        }

        internal async Task<bool> IsoHasElements()
        {
            // The drawing must both exist and hold more than 20 elements, so exactly 20 fails.
            return await this.bridge.JsBool("JSON.parse(window.workbenchIso.state()).has && JSON.parse(window.workbenchIso.state()).elements > 20");
        }

        internal async Task<bool> IsoSchematicWithHandlesAgain()
        {
            // Same condition as IsoSchematicWithHandles, kept as a separate method.
            return await this.bridge.JsBool("JSON.parse(window.workbenchIso.state()).mode === 'Schematic' && JSON.parse(window.workbenchIso.state()).handles > 0");
        }
    }
}
