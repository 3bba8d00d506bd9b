namespace Workbench.Core.Review;

/// <summary>
/// An element as read from a model for comparison: its label, GlobalId, names and property values.
/// </summary>
public sealed record DiffElement(int Label, string GlobalId, string Name, string StockName, IReadOnlyDictionary<string, string> Values);

/// <summary>A property whose value differs between the old and the new model.</summary>
public sealed record PropertyChange(string Name, string Old, string New);

/// <summary>How an element differs between the old and the new model; items sort in this order.</summary>
public enum DiffKind { Added, Removed, Moved, Changed }
