using System.Runtime.CompilerServices;

namespace System.Collections.Generic;

/// <summary>ReferenceEqualityComparer, which net48 lacks: equality by identity, hash by identity.</summary>
public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();

    private ReferenceEqualityComparer() { }

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj);
}
