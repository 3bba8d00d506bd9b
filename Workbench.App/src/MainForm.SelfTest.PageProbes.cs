/*
 * Runs self-test probes against the page the form shows, reducing each check to a boolean. Each
 * probe sends a JavaScript expression through form.JsBool, or compares form.JsValue's string
 * result with an expected count. The probes keep no state, so whether one passes depends on what
 * the page has done before it is called.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Workbench.Core;

namespace Workbench.App;

public partial class MainForm : Form
{
    private sealed partial class SelfTestProbes
    {
        internal async Task<bool> AutoButtonEnabled()
        {
            return await form.JsBool("!document.getElementById('iso-auto-btn').disabled");
        }

        internal async Task<bool> AutoButtonDisabled()
        {
            return await form.JsBool("document.getElementById('iso-auto-btn').disabled");
        }

        internal async Task<bool> SheetEditorOpen()
        {
            // state() is parsed again for each term, and both counts must reach ten, so 12 cells
            // with 9 fields gives false.
            return await form.JsBool("JSON.parse(window.workbenchIso.sheetEdit.state()).open && JSON.parse(window.workbenchIso.sheetEdit.state()).cells >= 10 && JSON.parse(window.workbenchIso.sheetEdit.state()).fields >= 10");
        }

        internal async Task<bool> ProjectFieldEdited()
        {
            // Needs exactly one recorded edit; a second edit makes edited 2 and fails.
            return await form.JsBool("document.getElementById('iso-canvas').textContent.includes('Edited project') && JSON.parse(window.workbenchIso.sheetEdit.state()).edited === 1");
        }

        internal async Task<bool> FreeNoteShown()
        {
            return await form.JsBool("JSON.parse(window.workbenchIso.sheetEdit.state()).free === 1 && document.getElementById('iso-canvas').textContent.includes('My note')");
        }

        internal async Task<bool> OneFreeText()
        {
            return await form.JsBool("JSON.parse(window.workbenchIso.sheetEdit.state()).free === 1");
        }

        internal async Task<bool> TwoFreeTexts()
        {
            // Both free and texts must equal 2; two notes with texts at 3 fails.
            return await form.JsBool("JSON.parse(window.workbenchIso.sheetEdit.state()).free === 2 && JSON.parse(window.workbenchIso.sheetEdit.state()).texts === 2");
        }

        internal async Task<bool> OneFreeTextLeft()
        {
            return await form.JsBool("JSON.parse(window.workbenchIso.sheetEdit.state()).free === 1");
        }

        internal async Task<bool> SheetEditsCleared()
        {
            // Cleared means no free texts, no edits, and no 'Edited project' label left on the
            // canvas.
            return await form.JsBool("JSON.parse(window.workbenchIso.sheetEdit.state()).free === 0 && JSON.parse(window.workbenchIso.sheetEdit.state()).edited === 0 && !document.getElementById('iso-canvas').textContent.includes('Edited project')");
        }

        internal async Task<bool> SpoolsProposed()
        {
            return await form.JsBool("window.workbenchSpools.proposed() > 0");
        }

        internal async Task<bool> ProposedSpoolRowsShown()
        {
            return await form.JsBool("document.querySelectorAll('#spools-list tr.srow.proposed').length > 0");
        }

        internal async Task<bool> ThreeFilesListed()
        {
            // JsValue returns text, so the count is compared as the string "3"; four rows gives
            // "4" and false.
            return await form.JsValue("document.querySelectorAll('#files-list .frow').length") == "3";
        }

        internal async Task<bool> SpoolIdsReadable()
        {
            // An array length is never below zero, so the comparison holds for any JSON array
            // ids() returns.
            return await form.JsBool("JSON.parse(window.workbenchSpools.ids()).length >= 0");
        }

        internal async Task<bool> NoSpoolsProposed()
        {
            return await form.JsBool("window.workbenchSpools.proposed() === 0");
        }

        internal async Task<bool> DiffUnchanged()
        {
            // has must be true, unchanged above 100, and every other counter zero; 150 unchanged
            // with 1 moved fails.
            return await form.JsBool("JSON.parse(window.workbenchDiff.state()).has && JSON.parse(window.workbenchDiff.state()).unchanged > 100 && JSON.parse(window.workbenchDiff.state()).added === 0 && JSON.parse(window.workbenchDiff.state()).changed === 0 && JSON.parse(window.workbenchDiff.state()).moved === 0 && JSON.parse(window.workbenchDiff.state()).removed === 0");
        }

        internal async Task<bool> CommentsAndViewsListed()
        {
            // Both counts must be exactly 4; && skips the row query when the comment count
            // differs.
            return await form.JsValue("window.workbenchComments.count()") == "4" && await form.JsValue("document.querySelectorAll('#view-list .view-row').length") == "4";
        }

        internal async Task<bool> BcfJsonExported()
        {
            // Checks only that __bcfJson holds a string, not its content.
            return await form.JsBool("typeof window.__bcfJson === 'string'");
        }
    }
}
