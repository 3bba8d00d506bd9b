using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Workbench.Core.Weights;

/// <summary>
/// Everything that can be done to a group of items, as one operation applied to many keys.
///
/// This is the bulk-edit surface and it speaks in terms the document already uses -
/// a filter string, a set of items, one operation - rather than a callback, so the
/// same operation can run from any caller, including a test.
/// </summary>
public static class WeightEdits
{
    /// <summary>
    /// Filter values with a meaning of their own; any other non-empty filter names a group.
    /// </summary>
    public const string FilterEdited = "@edited";
    public const string FilterExcluded = "@excluded";
    public const string FilterNoWeight = "@noweight";
    public const string FilterNoCg = "@nocg";

    public static IEnumerable<EffectiveItem> Filter(
        IEnumerable<EffectiveItem> items, string? query, string? filter)
    {
        // Split on whitespace and require every word, AND-ed, because "steel outer"
        // narrowing to items that contain both is what a two-word search should do.
        var words = (query ?? "")
            .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);

        foreach (var e in items)
        {
            if (!FilterMatches(e, filter)) continue;
            if (words.Length > 0)
            {
                // The fields are joined with a newline so a search word cannot match across the
                // boundary between two fields.
                var hay = string.Join('\n',
                    e.Item.Name, e.Item.StockName, e.Item.GlobalId ?? "",
                    e.Group, e.Item.Model, e.Item.Label.ToString(
                        CultureInfo.InvariantCulture));
                if (!words.All(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    continue;
            }
            yield return e;
        }
    }

    private static bool FilterMatches(EffectiveItem e, string? filter) => filter switch
    {
        null or "" => true,
        FilterEdited => e.Edited,
        FilterExcluded => e.Excluded,
        FilterNoWeight => e.Item.Kg is null,
        FilterNoCg => e.Item.Cg is null,
        _ => string.Equals(e.Group, filter, StringComparison.OrdinalIgnoreCase),
    };

    /// <summary>
    /// Apply one operation to every named item, keyed to what they are *now* - whatever
    /// override they already carry, or none. Returns how many items were gone through.
    /// </summary>
    public static int Bulk(
        WeightsDocument doc, IEnumerable<EffectiveItem> targets, BulkOp op,
        string? group = null)
    {
        var byKey = new Dictionary<string, ItemOverride>(StringComparer.Ordinal);
        foreach (var o in doc.Overrides) byKey[o.Key] = o;
        var order = doc.Overrides.Select(o => o.Key).ToList();

        int changed = 0;
        foreach (var e in targets)
        {
            var key = e.Item.Key;
            byKey.TryGetValue(key, out var existing);

            ItemOverride? next = op switch
            {
                // An empty group name clears the regroup, so the item falls back to the
                // rules instead of being pinned to a group called "".
                BulkOp.SetGroup => (existing ?? new ItemOverride(
                        key, e.Item.Name, null, null, false, null, null, null))
                    with { Group = string.IsNullOrWhiteSpace(group) ? null : group!.Trim() },
                BulkOp.Exclude => (existing ?? new ItemOverride(
                        key, e.Item.Name, null, null, false, null, null, null))
                    with { Excluded = true },
                BulkOp.Include => (existing ?? new ItemOverride(
                        key, e.Item.Name, null, null, false, null, null, null))
                    with { Excluded = false },
                _ => null,
            };
            // An override with nothing left in it is removed rather than kept empty, so
            // undoing an exclude genuinely restores "no override" instead of leaving a
            // husk that is invisible in the table but stays in the document.
            // Every target is counted, including ones whose operation changed nothing, such as
            // None or including an item that was never excluded.
            changed++;
            if (next is null || next.IsEmpty)
            {
                // BulkOp.None also lands here and removes any override the item already had.
                byKey.Remove(key);
            }
            else
            {
                // New keys go to the end, so existing overrides keep their place in the document.
                if (existing is null) order.Add(key);
                byKey[key] = next;
            }
        }
        // Distinct removes repeated keys left over from the old list, and the ContainsKey check
        // drops keys whose overrides were removed.
        doc.Overrides = order.Distinct().Where(byKey.ContainsKey)
            .Select(k => byKey[k]).ToList();
        return changed;
    }
}

public enum BulkOp { None, SetGroup, Exclude, Include }
