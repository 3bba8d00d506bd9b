namespace Workbench.Drawing.Sheets;

/// <summary>Manual, per‑spool and per‑file fine‑tuning of an ISO sheet.</summary>
public sealed class SheetEdits
{
    /// <summary>Manually added free text lives on its own layer.</summary>
    public const string LayerNotes = "NOTES";
    /// <summary>Free‑text heights are clamped to this range.</summary>
    public const double MinHeight = TextSize.MinEm;
    public const double MaxHeight = 20;

    /// <summary>Edits that apply to the project as a whole — every spool.</summary>
    public EditSet All { get; } = new();
    /// <summary>Edits belonging to one spool, keyed by its sheet code.</summary>
    public Dictionary<string, EditSet> Spools { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// True only when the project scope and every spool scope hold no edits; with no spools the
    /// check rests on the project scope alone.
    /// </summary>
    public bool IsEmpty => All.IsEmpty && Spools.Values.All(s => s.IsEmpty);

    /// <summary>The zone fields of one spool: the automatic ones with the
    /// manual overrides over them.</summary>
    public Dictionary<string, string> Effective(IReadOnlyDictionary<string, string> automatic, string spoolKey)
    {
        // The copy uses a case-insensitive comparer, so an override whose key differs from the
        // automatic field only in case replaces that field rather than adding a second one.
        var result = automatic.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // Project-wide overrides go in before the spool's own, so for the same key the spool value
        // wins.
        foreach (var (key, v) in All.Fields) result[key] = v;
        if (Spools.TryGetValue(spoolKey, out var spool))
            foreach (var (key, v) in spool.Fields) result[key] = v;
        return result;
    }

    /// <summary>Overwrites a content's zone fields with the effective values.</summary>
    public void ApplyFields(SheetContent content, string spoolKey)
    {
        // Enumerates a fresh dictionary built by Effective, so writing into content.Fields inside
        // the loop does not disturb the enumeration.
        foreach (var (key, v) in Effective(content.Fields, spoolKey))
            content.Fields[key] = v;
    }

    /// <summary>Balloon position overrides, for both scopes.</summary>
    public Dictionary<string, Pt> BalloonsFor(string spoolKey)
    {
        // Starts from the project-wide positions; the spool's entries below replace any with the
        // same id.
        var result = new Dictionary<string, Pt>(All.Balloons, StringComparer.Ordinal);
        if (Spools.TryGetValue(spoolKey, out var spool))
            foreach (var (key, v) in spool.Balloons) result[key] = v;
        return result;
    }

    /// <summary>Overrides of a drawing dimension.
    /// A spool's own override wins over the project‑wide one.</summary>
    public Dictionary<string, Pt> DimensionsFor(string spoolKey)
    {
        var result = new Dictionary<string, Pt>(All.Dimensions, StringComparer.Ordinal);
        if (Spools.TryGetValue(spoolKey, out var spool))
            foreach (var (key, v) in spool.Dimensions) result[key] = v;
        return result;
    }

    /// <summary>Overrides of a pipe label.</summary>
    public Dictionary<string, Pt> LabelsFor(string spoolKey)
    {
        var result = new Dictionary<string, Pt>(All.Labels, StringComparer.Ordinal);
        if (Spools.TryGetValue(spoolKey, out var spool))
            foreach (var (key, v) in spool.Labels) result[key] = v;
        return result;
    }

    /// <summary>The saved texts of one spool: the project‑wide ones plus
    /// this spool's own.</summary>
    public IEnumerable<FreeText> TextsFor(string spoolKey) =>
        All.Texts.Concat(Spools.TryGetValue(spoolKey, out var spool) ? spool.Texts : new());

    /// <summary>Adds the spool's free texts to its sheet, each on the
    /// <see cref="LayerNotes"/> layer and tagged with the text's id.</summary>
    public void AddTexts(IsoSheet sheet, string spoolKey)
    {
        foreach (var free in TextsFor(spoolKey))
        {
            if (string.IsNullOrWhiteSpace(free.Text)) continue;
            // The notes layer is created only once a text with visible content is found, so a
            // spool with no such text gets no empty layer.
            if (sheet.FindLayer(LayerNotes) is null) sheet.AddLayer(LayerNotes, AciColor.White, 0.25);

            // Heights outside the range are pulled to the nearest bound: 1 becomes MinHeight, 50
            // becomes 20; a value already inside is kept as is.
            var height = Math.Min(Math.Max(free.Height, MinHeight), MaxHeight);
            // Carriage returns are removed first so Windows line ends split into the same lines as
            // plain newlines.
            var lines = free.Text.Replace("\r", "").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                // Each line sits 1.3 text heights below the one before it, measured from Y upward
                // in the sheet's Y direction: at height 3.5 the third line (i = 2) lands at Y +
                // 9.1. A skipped empty line still keeps its slot, so blank lines leave a gap.
                sheet.Add(new IsoText(LayerNotes, new(free.X, free.Y + i * height * 1.3),
                    lines[i], height, 0, 0, TextAnchor.Left) { Tag = "free:" + free.Id, Group = "free:" + free.Id });
            }
        }
    }
}

/// <summary>The manual additions of one scope — the whole project
/// (<see cref="SheetEdits.All"/>) or one spool. Zone overrides are keyed by
/// the zone field name (case‑insensitive).</summary>
public sealed class EditSet
{
    public bool IsEmpty => Fields.Count == 0 && Texts.Count == 0 && Balloons.Count == 0 &&
                           Dimensions.Count == 0 && Labels.Count == 0;

    /// <summary>Field name → value overrides of the title block and zone.</summary>
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<FreeText> Texts { get; } = new();
    /// <summary>Balloon id → position override.</summary>
    public Dictionary<string, Pt> Balloons { get; } = new(StringComparer.Ordinal);
    /// <summary>Position overrides of dimensions.</summary>
    public Dictionary<string, Pt> Dimensions { get; } = new(StringComparer.Ordinal);
    /// <summary>Position overrides of pipe labels.</summary>
    public Dictionary<string, Pt> Labels { get; } = new(StringComparer.Ordinal);
}

/// <summary>An axis‑aligned rectangle.</summary>
public readonly record struct Box(double X0, double Y0, double X1, double Y1)
{
    public double Width => X1 - X0;
    public double Height => Y1 - Y0;
    public Pt Center => new((X0 + X1) / 2, (Y0 + Y1) / 2);
}

/// <summary>A manually inserted free text line or block. <see cref="Y"/> is
/// its top edge; following lines go below it.</summary>
public sealed record FreeText(string Id, string Text, double X, double Y, double Height = 3.5);
