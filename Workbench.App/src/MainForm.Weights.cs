using System.Text.Json;
using Workbench.Core.Review;
using Workbench.Core.Weights;

namespace Workbench.App;

// Weights and centres of gravity: the page's Weights window asks, the visible models' elements are
// read once and kept by key, and every change of the settings, the edits or the list computes again.
public partial class MainForm : Form
{
    private readonly Dictionary<string, List<DiffElement>> _weightElements = new();
    private string _weightsNotice = "", _weightsQuery = "", _weightsFilter = "";

    /// <summary>Opening the Weights window computes the weights; closing it lets no further pass start.</summary>
    private void WeightsWindowChanged(bool open)
    {
        _weightsOpen = open;
        if (open) _ = RefreshWeightsAsync();
        else _weightsAgain = false;
    }

    /// <summary>A model gone from the document leaves the cache; while the window is open the weights follow the models.</summary>
    private void WeightsModelsChanged()
    {
        foreach (var key in _weightElements.Keys.Where(k => _doc.Find(k) is null).ToList()) _weightElements.Remove(key);
        if (_weightsOpen) _ = RefreshWeightsAsync();
    }

    /// <summary>The Weights window: refresh, its settings, bulk edits and exclusions, the list it shows, and the exports.</summary>
    private void HandleWeightsMessage(JsonElement msg)
    {
        if (!Require("weights")) return;
        bool reveal = false;
        switch (Str(msg, "action"))
        {
            case "refresh":
                break;
            case "settings":
                // The whole document as the page edits it: basis, units per model, rules, conditions, targets, item edits.
                try { _weights = WeightsDocument.Parse(msg.TryGetProperty("settings", out var s) ? s.GetRawText() : "null"); _doc.IsDirty = true; }
                catch (InvalidDataException e) { _weightsNotice = e.Message; }
                break;
            case "bulk" when Enum.TryParse(Str(msg, "op"), true, out BulkOp op) && msg.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array:
            {
                var named = keys.EnumerateArray().Select(k => k.GetString()).ToHashSet();
                WeightEdits.Bulk(_weights, _weightsLast?.Effective.Where(e => named.Contains(e.Item.Key)) ?? [], op, Str(msg, "group"));
                _doc.IsDirty = true;
                break;
            }
            case "list":
                _weightsQuery = Str(msg, "query") ?? "";
                _weightsFilter = Str(msg, "filter") ?? "";
                _weightsRev = IntProperty("rev", msg);
                break;
            case "select":
                _weightsSelected = Str(msg, "key");
                reveal = msg.TryGetProperty("reveal", out var r) && r.ValueKind == JsonValueKind.True;
                break;
            case "export":
            {
                string what = Str(msg, "what") ?? "report";
                BeginInvoke(() => ExportWeightsAsync(what, null));
                return;
            }
            default:
                return;
        }
        _ = RefreshWeightsAsync(reveal);
    }
}
