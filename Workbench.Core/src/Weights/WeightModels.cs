using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Workbench.Core.Weights;

/// <summary>One item of a load condition and its share in percent.</summary>
public sealed record LoadEntry(string Item, double Percent);

/// <summary>Targets for one condition. Not set → that comparison is skipped.</summary>
public sealed record WeightTarget(
    double? Kg = null,
    double? Lcg = null,
    double? Tcg = null,
    double? Vcg = null,
    double KgTolerancePercent = 2.0,
    double CgToleranceM = 0.1);

/// <summary>
/// A hand edit on one weight line.
/// </summary>
public sealed record ItemOverride(
    string Key,
    string Name = "",
    double? Kg = null,
    string Group = null,
    bool Excluded = false,
    double? Lcg = null,
    double? Tcg = null,
    double? Vcg = null)
{
    /// <summary>Nothing to record (Key alone) — such entries carry no override and are dropped on parse.</summary>
    [JsonIgnore] public bool IsEmpty => Kg == null && string.IsNullOrEmpty(Group) && !Excluded && Lcg == null && Tcg == null && Vcg == null;

    /// <summary>True when this changes what a line COUNTS: weight, group, or CG.</summary>
    [JsonIgnore] public bool ChangesValues => Kg != null || !string.IsNullOrEmpty(Group) || Lcg != null || Tcg != null || Vcg != null;
}

/// <summary>
/// A load case: which slice of the weights gets weighed together, optionally with the lightship, and its target.
/// </summary>
public sealed record LoadCondition(string Name, bool IncludeLightship, IReadOnlyList<LoadEntry> Entries, WeightTarget Target = null);

/// <summary>
/// The weights input: groups, the rules that sort items into them, length units per model, deadweight items,
/// load conditions and per-item overrides.
/// </summary>
public sealed class WeightsDocument
{
    public const int CurrentVersion = 1;
    public const string Unassigned = "Unassigned";

    public int Version { get; set; } = CurrentVersion;
    public WeightBasis Basis { get; set; }
    public WeightTarget LightshipTarget { get; set; }
    public List<WeightGroupDef> Groups { get; set; } = new();
    public List<GroupRule> Rules { get; set; } = new();
    public Dictionary<string, LengthUnit> LengthUnits { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DeadweightItem> Deadweight { get; set; } = new();
    public List<LoadCondition> Conditions { get; set; } = new();
    public List<ItemOverride> Overrides { get; set; } = new();

    /// <summary>
    /// A starting point: the default groups and the rules that fill them.
    /// </summary>
    public static WeightsDocument CreateDefault() => new()
    {
        Groups =
        {
            new WeightGroupDef("Hull", 0),
            new WeightGroupDef("Machinery", 0),
            new WeightGroupDef("Piping", 0),
            new WeightGroupDef("Electrical", 0),
            new WeightGroupDef("Outfitting", 0),
            new WeightGroupDef(WeightsDocument.Unassigned, 0),
        },
        Rules =
        {
            new GroupRule("Piping", "Dry Weight", RuleOp.Exists),
            new GroupRule("Hull", "SWBS", RuleOp.StartsWith, "1"),
            new GroupRule("Machinery", "SWBS", RuleOp.StartsWith, "2"),
            new GroupRule("Electrical", "SWBS", RuleOp.StartsWith, "3"),
            new GroupRule("Outfitting", "SWBS", RuleOp.StartsWith, "6"),
            new GroupRule("Hull", "Plate Nest Drawing", RuleOp.Exists),
            new GroupRule("Hull", "Profile Type", RuleOp.Exists),
        },
    };

    /// <summary>
    /// Enums are written as names, not numbers. Null properties such as unset targets are left out
    /// of the output. JsonIgnore keeps IsEmpty and ChangesValues out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The output always ends with a CRLF line break.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options) + "\r\n";

    /// <summary>
    /// Throws on a version past ours.
    /// </summary>
    public static WeightsDocument Parse(string json)
    {
        WeightsDocument d;
        // Rethrown as InvalidDataException so callers handle one exception type.
        try { d = JsonSerializer.Deserialize<WeightsDocument>(json, Options); }
        catch (JsonException e) { throw new InvalidDataException("Weights.json is not valid: " + e.Message, e); }
        // Deserialize returns null for the JSON literal "null", so that case is caught here rather
        // than as a JsonException.
        if (d == null) throw new InvalidDataException("Weights.json is empty.");
        // Older or equal versions load as they are, with no migration step. A file at version 0 or
        // below also passes this check.
        if (d.Version > CurrentVersion)
            throw new InvalidDataException(
                $"Weights.json is version {d.Version}, but this Workbench only supports up to version {CurrentVersion}. Please update Workbench.");

        // Lookups are case-insensitive, and missing lists become empty ones.
        d.LengthUnits = new Dictionary<string, LengthUnit>(d.LengthUnits ?? new(), StringComparer.OrdinalIgnoreCase);
        // A property given as null in the file replaces the default empty list, so each list is
        // restored before callers iterate it.
        d.Groups ??= new();
        d.Rules ??= new();
        d.Deadweight ??= new();
        d.Conditions ??= new();
        d.Overrides ??= new();
        // Overrides without a key or with nothing to record are dropped.
        d.Overrides = d.Overrides.Where(o => !string.IsNullOrEmpty(o.Key) && !o.IsEmpty).ToList();
        return d;
    }

    /// <summary>
    /// A model with no entry falls back to Auto. A null model throws, because TryGetValue does not
    /// accept a null key.
    /// </summary>
    public LengthUnit UnitOf(string model)
        => LengthUnits.TryGetValue(model, out var u) ? u : LengthUnit.Auto;
}

/// <summary>Which weight an element is counted with: dry, or wet with what it carries.</summary>
public enum WeightBasis { Dry = 0, Wet }
