namespace Workbench.Core.Weights;

/// <summary>Rule operator for <see cref="GroupRule"/>.</summary>
public enum RuleOp { Exists, Equals, Contains, StartsWith }

/// <summary>One rule: an element belongs to <see cref="Group"/> when its <see cref="Property"/>
/// passes <see cref="Op"/> against <see cref="Value"/>.</summary>
public sealed record GroupRule(string Group, string Property, RuleOp Op = RuleOp.Exists, string Value = "")
{
    public bool Matches(IReadOnlyDictionary<string, string> values)
    {
        var actual = Lookup(values, Property);
        // A missing property never matches, whatever the operator, even when the rule's Value is
        // empty.
        if (actual is null) return false; // absent from this report
        return Op switch
        {
            RuleOp.Exists => actual.Trim().Length > 0,
            RuleOp.Equals => string.Equals(actual.Trim(), Value.Trim(), StringComparison.OrdinalIgnoreCase),
            RuleOp.Contains => actual.Contains(Value.Trim(), StringComparison.OrdinalIgnoreCase),
            RuleOp.StartsWith => actual.TrimStart().StartsWith(Value.Trim(), StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    private static string? Lookup(IReadOnlyDictionary<string, string> values, string property)
    {
        // The exact key is tried first, so a literal match takes priority over any key that
        // differs only in case or whitespace.
        if (values.TryGetValue(property, out var exact)) return exact;
        var trimmed = property.Trim(); // fall back to a key that differs only by surrounding
        foreach (var kv in values)     // whitespace or case
            if (string.Equals(kv.Key.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return null;
    }
}

/// <summary>One weighing-report group: its name (e.g. "STR_INT") and its <see cref="MarginPercent"/>.</summary>
public sealed record WeightGroupDef(string Name, double MarginPercent = 0);

/// <summary>One deadweight item: a weight and its own centre of gravity in metres.</summary>
public sealed record DeadweightItem(string Name, string Category, double Kg, double Lcg, double Tcg, double Vcg);
