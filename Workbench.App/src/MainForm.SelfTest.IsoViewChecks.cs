/*
 * Builds a fixed, ordered list of asynchronous pass/fail checks for the isometric view hosted in
 * the page. Each check either runs a script through the probe and reads a boolean or string from
 * `window.workbenchIso` and the `#iso-canvas` SVG, or counts coloured pixels and expects zero.
 * Several entries test opposite states of the same feature: an image present and then absent,
 * balloons and weld numbers present and then absent, and a sheet name present and then missing.
 * Each of these can pass only when the page is in the matching state.
 */
namespace Workbench.App;

public partial class MainForm : Form
{
    /// <summary>
    /// A check has no name, only its position in the array. When `JsValue` returns null, it falls
    /// back to an empty string, so a "My sheet" presence check fails and the absence check passes.
    /// Those string checks match any substring of the raw `sheetNames()` text, while the `elements`
    /// check parses it and needs an exact entry. The balloon check needs one text label per circle.
    /// The weld check looks for a label reading exactly `W1` or `FW1`. The dimension check requires
    /// at least one label, because `every` is also true on an empty list.
    /// </summary>
    static Func<Task<bool>>[] IsoViewChecks(PageProbe probe)
        => new Func<Task<bool>>[] {
            async () => await probe.JsBool(
                "JSON.parse(window.workbenchIso.state()).mode === 'Proportional' && " +
                "JSON.parse(window.workbenchIso.state()).handles === 0"),
            async () => await probe.JsBool(
                "JSON.parse(window.workbenchIso.state()).mode === 'Schematic' && " +
                "JSON.parse(window.workbenchIso.state()).handles > 0"),
            async () => await probe.JsBool(
                "JSON.parse(window.workbenchIso.data()).runs.some(r => r.factor === 2)"),
            async () => await probe.JsBool(
                "JSON.parse(window.workbenchIso.state()).selected !== null && " +
                "document.querySelectorAll('#iso-canvas .iso-sel').length > 0"),
            async () => await probe.JsBool(
                "!!document.querySelector('#iso-canvas image[href^=\"data:image/jpeg\"]')"),
            async () => await probe.ColouredPixelsOfPicture() == 0,
            async () => await probe.JsBool(
                "window.__caps !== null && window.__caps !== undefined"),
            async () => await probe.JsBool(
                "!document.querySelector('#iso-canvas image')"),
            async () => ((await probe.JsValue("window.workbenchIso.sheetNames()")) ?? "").Contains("My sheet"),
            async () => await probe.JsBool(
                "JSON.parse(window.workbenchIso.state()).elements > 0 && " +
                "JSON.parse(window.workbenchIso.sheetNames()).includes('My sheet')"),
            async () => ((await probe.JsValue("window.workbenchIso.sheetNames()")) ?? "").Contains("My sheet"),
            async () => !((await probe.JsValue("window.workbenchIso.sheetNames()")) ?? "").Contains("My sheet"),
            async () => await probe.JsBool(
                "document.querySelectorAll('#iso-canvas #layer-BALLOONS circle').length > 0 && " +
                "document.querySelectorAll('#iso-canvas #layer-BALLOONS circle').length === " +
                "document.querySelectorAll('#iso-canvas #layer-BALLOONS text').length"),
            async () => await probe.JsBool(
                "document.querySelectorAll('#iso-canvas #layer-BALLOONS circle').length === 0"),
            async () => await probe.JsBool(
                "Array.from(document.querySelectorAll('#iso-canvas #layer-WELDNUMBERS text'))" +
                ".some((t) => /^(W|FW)1$/.test(t.textContent))"),
            async () => await probe.JsBool(
                "document.querySelectorAll('#iso-canvas #layer-WELDNUMBERS text').length === 0"),
            async () => await probe.JsBool(
                "document.querySelectorAll('#iso-canvas #layer-DIMENSIONS text').length > 0 && " +
                "Array.from(document.querySelectorAll('#iso-canvas #layer-DIMENSIONS text'))" +
                ".every((t) => /^[0-9]+$/.test(t.textContent))"),
        };
}
