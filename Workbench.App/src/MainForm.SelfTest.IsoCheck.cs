using System.Threading.Tasks;
using System.Windows.Forms;

namespace Workbench.App;

public partial class MainForm : Form
{
    private sealed partial class IsoCheck
    {
        /// <summary>Tests whether the native mode config (modeOf) is Schematic.</summary>
        internal async Task<bool> ModeIsSchematicAsync() => await probes.form.JsBool(modeOf + " === 'Schematic'");

        /// <summary>Tests whether the native mode config (modeOf) is Proportional.</summary>
        internal async Task<bool> ModeIsProportionalAsync() => await probes.form.JsBool(modeOf + " === 'Proportional'");

        /// <summary>Tests whether the native mode config (modeOf) is Schematic and the input field says Schematic.</summary>
        internal async Task<bool> ModeAndInputSchematicAsync() => await probes.form.JsBool(modeOf + " === 'Schematic' && document.getElementById('iso-mode').value === 'Schematic'");

        /// <summary>Tests whether the native mode config (modeOf) is Proportional and the input field is marked custom.</summary>
        internal async Task<bool> ModeProportionalInputCustomAsync() => await probes.form.JsBool(modeOf + " === 'Proportional' && document.getElementById('iso-mode').classList.contains('custom')");

        /// <summary>Tests whether the native mode config (modeOf) is Proportional.</summary>
        internal async Task<bool> ModeIsProportionalAgainAsync() => await probes.form.JsBool(modeOf + " === 'Proportional'");

        /// <summary>Tests whether the native mode config (modeOf) is Schematic.</summary>
        internal async Task<bool> ModeIsSchematicAgainAsync() => await probes.form.JsBool(modeOf + " === 'Schematic'");

        /// <summary>Tests whether the native mode config (modeOf) is Proportional and the Reset button is enabled.</summary>
        internal async Task<bool> ModeProportionalResetEnabledAsync() => await probes.form.JsBool(modeOf + " === 'Proportional' && !document.getElementById('iso-reset-btn').disabled");

        /// <summary>Tests whether the native view config (viewOf) is North.</summary>
        internal async Task<bool> ViewIsNorthAsync() => await probes.form.JsBool(viewOf + " === 'North'");

        /// <summary>Tests whether the native view config (viewOf) is West.</summary>
        internal async Task<bool> ViewIsWestAsync() => await probes.form.JsBool(viewOf + " === 'West'");

        /// <summary>Tests whether the native view config (viewOf) is North and the input field says North.</summary>
        internal async Task<bool> ViewAndInputNorthAsync() => await probes.form.JsBool(viewOf + " === 'North' && document.getElementById('iso-view').value === 'North'");

        /// <summary>Tests whether the native view config (viewOf) is West and the input field is marked custom.</summary>
        internal async Task<bool> ViewWestInputCustomAsync() => await probes.form.JsBool(viewOf + " === 'West' && document.getElementById('iso-view').classList.contains('custom')");

        /// <summary>Tests whether the native view config (viewOf) is South.</summary>
        internal async Task<bool> ViewIsSouthAsync() => await probes.form.JsBool(viewOf + " === 'South'");

        /// <summary>Tests whether the isometric image is still the one recorded before the change.</summary>
        internal async Task<bool> ImageUnchangedAsync() => await probes.form.JsValue("document.querySelector('#iso-canvas image').getAttribute('href')") == picBefore;

        /// <summary>Tests whether the isometric image now carries a different, non-trivial image than the one recorded before the change.</summary>
        internal async Task<bool> RefreshedAsync()
        {
            // When no image element exists, the fallback object's getAttribute returns an empty
            // string, so the script yields '' instead of throwing on null.
            var href = await probes.form.JsValue("(document.querySelector('#iso-canvas image') || {getAttribute: () => ''}).getAttribute('href')");
            // All three conditions must hold: a null result is never treated as refreshed, the
            // href must differ from the one recorded in picBefore, and it must be longer than 100
            // characters, so an empty or very short href counts as not refreshed.
            return href != null && href != picBefore && href.Length > 100;
        }
    }
}
