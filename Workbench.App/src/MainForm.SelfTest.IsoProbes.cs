/*
 * Runs JavaScript in the form's embedded page through form.JsBool, JsValue and JsObject and turns
 * each result into a pass or fail for the self-test. Most probes count or pattern-match DOM
 * elements in the iso canvas layers, tables and lists. Others read objects returned by
 * window.workbenchIso helpers and compare coordinates or lengths within a tolerance. Each probe
 * reads the page as it stands when called, so the caller must bring the page to the expected state
 * first; only SpoolAssignedFor retries.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Workbench.App;

public partial class MainForm : Form
{
    private sealed partial class SelfTestProbes
    {
        private async Task<bool> DimensionsLayerEmpty()
        {
            // A layer counts as empty when it has no text elements, so other SVG children in it do
            // not fail the check.
            return await form.JsBool("document.querySelectorAll('#iso-canvas #layer-DIMENSIONS text').length === 0");
        }

        private async Task<bool> RefsInfoShowsCounts()
        {
            // A null result becomes an empty string, which fails the Contains check instead of
            // throwing.
            return (await form.JsValue("document.getElementById('refs-info').textContent") ?? "").Contains(
                "3 frames, 3 longitudinals, 2 decks");
        }

        private async Task<bool> EndLabelsLayerEmpty()
        {
            return await form.JsBool("document.querySelectorAll('#iso-canvas #layer-ENDLABELS text').length === 0");
        }

        private async Task<bool> EndLabelsShowXAndZ()
        {
            // Both an X label and a Z label must exist, and each pattern anchors the whole text,
            // so "X -120" passes while "X 12.5" or "X 120 mm" does not.
            return await form.JsBool(
                "Array.from(document.querySelectorAll('#iso-canvas #layer-ENDLABELS text')).some((t) => /^X -?[0-9]+$/.test(t.textContent)) && Array.from(document.querySelectorAll('#iso-canvas #layer-ENDLABELS text')).some((t) => /^Z -?[0-9]+$/.test(t.textContent))");
        }

        private async Task<bool> EndLabelsShowX()
        {
            return await form.JsBool("Array.from(document.querySelectorAll('#iso-canvas #layer-ENDLABELS text')).some((x) => /^X -?[0-9]+$/.test(x.textContent))");
        }

        private async Task<bool> EndLabelsShowShipRefs()
        {
            // Needs at least one label in each of three forms: a frame such as "FR12 +300", a
            // longitudinal such as "CL 0 PS" or "L10 450 SB", and a deck such as "MAIN DECK 2400
            // AB".
            return await form.JsBool(
                "(() => { const t = Array.from(document.querySelectorAll('#iso-canvas #layer-ENDLABELS text')).map((x) => x.textContent); return t.some((x) => /^FR[0-9]+ [+-][0-9]+$/.test(x)) && t.some((x) => /^(L10|CL) [0-9]+ (PS|SB)$/.test(x)) && t.some((x) => /^(MAIN|UPPER) DECK [0-9]+ (AB|BB)$/.test(x)); })()");
        }

        private async Task<bool> PlotTableFilled()
        {
            // Needs at least six body rows and the text PIPING-PIPE somewhere in the table.
            return await form.JsBool(
                "document.querySelectorAll('#plot-body tbody tr').length >= 6 && document.getElementById('plot-body').textContent.includes('PIPING-PIPE')");
        }

        private async Task<bool> BalloonCentreAt(double x, double y)
        {
            var info = await form.JsObject("window.workbenchIso.balloonCentre()");
            bool matches;
            // A result that is not an object, such as null from the page, counts as a mismatch.
            if (info.ValueKind != JsonValueKind.Object)
                matches = false;
            else
            {
                var centre = info.GetProperty("c");
                // Both axes must lie strictly within 1.5 of the target, so for x 100 a centre at
                // 101.4 passes and one at 101.5 fails.
                matches = Math.Abs(centre[0].GetDouble() - x) < 1.5 && Math.Abs(centre[1].GetDouble() - y) < 1.5;
            }
            return matches;
        }

        private async Task<bool> DrawingOffsetYIs(double dy)
        {
            var info = await form.JsObject("window.workbenchIso.drawingOffset()");
            bool matches;
            if (info.ValueKind != JsonValueKind.Object)
                matches = false;
            else
            {
                var offset = info.GetProperty("off");
                // Element 1 of the off array is the y offset compared against dy.
                offset = offset[1];
                matches = Math.Abs(offset.GetDouble() - dy) < 1.5;
            }
            return matches;
        }

        private async Task<bool> LabelCentreAt(double x, double y)
        {
            var info = await form.JsObject("window.workbenchIso.labelInfo()");
            bool matches;
            if (info.ValueKind != JsonValueKind.Object)
                matches = false;
            else
            {
                var centre = info.GetProperty("c");
                matches = Math.Abs(centre[0].GetDouble() - x) < 1.5 && Math.Abs(centre[1].GetDouble() - y) < 1.5;
            }
            return matches;
        }

        private async Task<bool> DimensionLengthIs(double expected)
        {
            var info = await form.JsObject("window.workbenchIso.dimensionInfo()");
            // The tolerance here is 1.2, so an expected 50 accepts any length strictly between
            // 48.8 and 51.2.
            return info.ValueKind == JsonValueKind.Object && Math.Abs(info.GetProperty("len").GetDouble() - expected) < 1.2;
        }

        private async Task<bool> FramesTableEmpty()
        {
            // The comparison is on text, so the row count must come back exactly as "0".
            return await form.JsValue("workbenchRefs.rows('frames')") == "0";
        }

        private async Task<bool> SheetEditUnlocked()
        {
            // Passes only when the parsed edit request has a falsy lock and the parsed state has a
            // truthy has flag.
            return await form.JsBool("!JSON.parse(window.workbenchIso.sheetEdit.request()).lock && JSON.parse(window.workbenchIso.state()).has");
        }

        private async Task<bool> OverstockMarked()
        {
            // Needs at least one marked row in the spool list and the word "marked" in the stock
            // count text.
            return await form.JsBool("document.querySelectorAll('#spools-list .overstock').length > 0 && document.getElementById('stock-count').textContent.includes('marked')");
        }

        private async Task<bool> OverstockCleared()
        {
            return await form.JsBool("document.querySelectorAll('#spools-list .overstock').length === 0");
        }

        private async Task<bool> SpoolAssignedFor(double kg, int? items)
        {
            // The query repeats through WaitFor for up to 20 seconds, so a spool that is assigned
            // late can still pass.
            return await WaitFor(async () =>
            {
                Task<bool> Query()
                {
                    // The spool ref must equal kg as C# formats it, so 12.5 matches '12.5'. With
                    // items null the spool must have n of 0; otherwise its assigned count must
                    // equal items.
                    return form.JsBool("JSON.parse(window.workbenchIso.state()).spools.some((s) => s.ref === '" + kg + "' && " + (items == null ? "s.n === 0" : "s.assigned === " + items) + ")");
                }

                return await Query();
            }, 20000);
        }
    }
}
