/*
 * Answers yes-or-no questions about the running form. Most probes return a Task of bool. They get
 * it either by evaluating a script expression in the page through JsBool or JsObject, or by
 * wrapping a synchronous read of the document, the window menu items or the spool analysis in a
 * completed task. The window checks share the ids list and the cached delegates. CountAsk records
 * its calls in asked and askedAbout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Workbench.Piping.PcfImport;
using Workbench.Piping.Reading;

namespace Workbench.App;

public partial class MainForm : Form
{
    private sealed partial class SelfTestProbes
    {
        internal async Task<bool> IsoSlopesAtTopRight()
        {
            // True only when the slopes box is ticked and the 3D corner selector reads TopRight;
            // both parts sit in one script expression, so both must hold for a true result.
            return await form.JsBool("document.getElementById('iso-slopes').checked && document.getElementById('iso-3d-corner').value === 'TopRight'");
        }

        internal async Task<bool> IsoSlopesCustomAtBottomLeft()
        {
            // The opposite state: slopes unticked, corner at BottomLeft, and the slopes label
            // carrying the custom class.
            return await form.JsBool("!document.getElementById('iso-slopes').checked && document.getElementById('iso-3d-corner').value === 'BottomLeft' && document.getElementById('iso-slopes-label').classList.contains('custom')");
        }

        internal async Task<bool> SheetEditHasNoOptions()
        {
            // Fetches the sheet-edit request from the page and parses it with IsoRequest.From; the
            // probe passes when that request has no options.
            var request = await form.JsObject("window.workbenchIso.sheetEdit.request()");
            return !IsoRequest.From(request).Options.Any();
        }

        internal Task<bool> OffsetIsSix()
        {
            // A thin wrapper over OffsetIs with a fixed expected value; OffsetIsZero and
            // OffsetIsZeroAgain check the same value.
            return OffsetIs(6d);
        }

        internal Task<bool> OffsetIsZero()
        {
            return OffsetIs(0d);
        }

        internal Task<bool> OffsetIsZeroAgain()
        {
            return OffsetIs(0d);
        }

        internal Task<bool> DocumentIsDirty1()
        {
            // Reads the dirty flag at the moment of the call; DocumentIsDirty1 to 4 all return
            // this same flag and differ only in name.
            return Task.FromResult(form._doc.IsDirty);
        }

        internal Task<bool> DocumentIsDirty2()
        {
            return Task.FromResult(form._doc.IsDirty);
        }

        internal Task<bool> ViewsWindowOpen()
        {
            return form.WindowOpen("views");
        }

        internal Task<bool> ViewsWindowClosed()
        {
            // Reads the menu item's Checked state directly and synchronously, whereas the open
            // checks go through WindowOpen.
            return Task.FromResult(!form._windowItems["views"].Checked);
        }

        internal Task<bool> WeightWindowOpen()
        {
            return form.WindowOpen("weight");
        }

        internal Task<bool> WeightWindowClosed()
        {
            return Task.FromResult(!form._windowItems["weight"].Checked);
        }

        internal Task<bool> WeightWindowReopened()
        {
            return form.WindowOpen("weight");
        }

        internal Task<bool> NoModelsLoaded()
        {
            return Task.FromResult(form._doc.Models.Count == 0);
        }

        internal Task<bool> AllWindowsAtDefault()
        {
            // The predicate delegate is created on first use and cached in atDefaultCheck, so
            // repeated checks reuse one instance.
            return Task.FromResult(ids.All(atDefaultCheck ?? (atDefaultCheck = IsAtDefault)));
        }

        internal bool IsAtDefault(string id)
        {
            // Passes when the menu state matches the default: an id in DefaultOpen must be checked
            // and any other id unchecked. For example, if DefaultOpen holds only views, then views
            // checked and weight unchecked both pass.
            return form._windowItems[id].Checked == DefaultOpen.Contains(id);
        }

        internal Task<bool> AllWindowsClosed()
        {
            // Uses the same caching as the default check, here with closedCheck.
            return Task.FromResult(ids.All(closedCheck ?? (closedCheck = IsClosed)));
        }

        internal bool IsClosed(string id)
        {
            return !form._windowItems[id].Checked;
        }

        internal bool SpoolBaseMatches(PcfToIfcResult r)
        {
            // Both lookups key the spool analysis by the IFC file name without its folder; the
            // probe passes when the component count equals the result's part count and exactly one
            // spool was found.
            return form._spoolBase[Path.GetFileName(r.IfcPath)].Network.Components.Count == r.Parts
                && form._spoolBase[Path.GetFileName(r.IfcPath)].Spools.Spools.Count == 1;
        }

        internal string DescribeSpoolBase(string k)
        {
            // TryGetValue lets a key with no entry be reported as text, giving for example "a.ifc
            // 12 parts, 1 spools" or "a.ifc not analysed".
            return k + " " + (form._spoolBase.TryGetValue(k, out var entry)
                ? entry.Network.Components.Count + " parts, " + entry.Spools.Spools.Count + " spools"
                : "not analysed");
        }

        internal IReadOnlyList<PropertyBag> ReadSelfTestSample()
        {
            // Reads pipe property bags from the stored self-test sample with IfcPipeReader.
            return IfcPipeReader.Read(form._selfTestSample);
        }

        internal Task<bool> ModelsLoaded()
        {
            return Task.FromResult(form._doc.Models.Count > 0);
        }

        internal Task<bool> DocumentIsDirty3()
        {
            return Task.FromResult(form._doc.IsDirty);
        }

        internal Task<bool> DocumentIsDirty4()
        {
            return Task.FromResult(form._doc.IsDirty);
        }

        internal DialogResult CountAsk(string what)
        {
            // Counts each call and keeps only the latest subject, then returns Cancel every time,
            // so any caller using this as a prompt sees a cancelled dialog.
            asked++;
            askedAbout = what;
            return DialogResult.Cancel;
        }
    }
}
