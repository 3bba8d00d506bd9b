namespace Workbench.Piping.Reading;

/// <summary>
/// One object's property sets, flattened into a single name → value map.
///
/// <para>IFC groups properties into named property sets, but a reader usually
/// wants "what is this part's weight" rather than which set it lives in, and
/// the same value can appear in more than one set. First occurrence wins.</para>
///
/// <para>Values are carried as their printed text — a number cannot be
/// separated from its unit any other way, and <c>2.5ft</c>, <c>30 mm</c> and
/// <c>5/6"</c> are all the same kind of statement. <see cref="ValueParser"/> turns the
/// text into a number once, at the point where the unit is known.</para>
/// </summary>
public sealed class PropertyBag
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public PropertyBag(int ifcLabel, string globalId, string? name)
    {
        IfcLabel = ifcLabel;
        GlobalId = globalId;
        Name = name;
    }

    public int IfcLabel { get; }

    public string GlobalId { get; }

    public string? Name { get; }

    /// <summary>All the values, keyed by property name. First occurrence wins.</summary>
    public IReadOnlyDictionary<string, string> Values => _values;

    /// <summary>
    /// TryAdd keeps the first value for a name; later duplicates from other sets are dropped
    /// silently.
    /// </summary>
    public void Add(string name, string value) => _values.TryAdd(name, value);

    /// <summary>The value of the first property with this name, or <see langword="null"/> when it is missing or blank.</summary>
    public string? Get(string name) => _values.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    public bool Has(string name) => _values.ContainsKey(name);

    public string? this[string name] => Get(name);
}
