using System.Text.Json;

namespace Workbench.Piping.Spools;

/// <summary>
/// Which spool each part is put in, as the user has decided rather than as the model
/// had it.
///
/// <para>The next import rereads the file, so anything set here is held and
/// reapplied rather than believed to persist. Exporting the updated file is the
/// durable path.</para>
/// </summary>
public sealed class SpoolEdits
{
    public static SpoolEdits Empty { get; } = new(new Dictionary<string, string?>(StringComparer.Ordinal));

    private SpoolEdits(IReadOnlyDictionary<string, string?> moves)
    {
        Moves = moves;
    }

    /// <summary>The part id mapped to its spool, where <see langword="null"/> takes it
    /// to none.</summary>
    public IReadOnlyDictionary<string, string?> Moves { get; }

    public bool IsEmpty => Moves.Count == 0;

    /// <summary>
    /// Returns a new instance and leaves this one untouched; a later move of the same part
    /// overwrites an earlier one.
    /// </summary>
    public SpoolEdits With(IEnumerable<string> partIds, string? spool)
    {
        // A blank target means none, stored as null, matching how the builder treats a blank spool
        // name.
        var target = string.IsNullOrWhiteSpace(spool) ? null : spool.Trim();
        var next = Moves.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        foreach (var id in partIds)
        {
            next[id] = target;
        }

        return new SpoolEdits(next);
    }

    /// <summary>
    /// The anonymous wrapper produces {"moves":{...}}, the shape FromJson looks for.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new { moves = Moves });

    /// <summary>
    /// Blank, malformed or wrongly shaped input yields Empty rather than throwing, so bad saved
    /// state loses the edits but not the load.
    /// </summary>
    public static SpoolEdits FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Empty;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("moves", out var moves) || moves.ValueKind != JsonValueKind.Object)
            {
                return Empty;
            }

            var map = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var prop in moves.EnumerateObject())
            {
                // Values that are neither string nor null are skipped one by one; the rest of the
                // map is kept.
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    // Unlike With, strings here are taken as stored, without trimming or treating
                    // blanks as none.
                    map[prop.Name] = prop.Value.GetString();
                }
                else if (prop.Value.ValueKind == JsonValueKind.Null)
                {
                    map[prop.Name] = null;
                }
            }

            return new SpoolEdits(map);
        }
        catch (JsonException)
        {
            return Empty;
        }
    }
}
