namespace Workbench.Piping.Model;

/// <summary>How a connection was found.</summary>
public enum ConnectionSource
{
    /// <summary>Given by the model, as a named connection.</summary>
    Named,
    /// <summary>Worked out from where the ends are.</summary>
    Geometric
}
