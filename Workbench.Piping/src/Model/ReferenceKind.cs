namespace Workbench.Piping.Model;

/// <summary>The kind of hull reference a part is placed against.</summary>
public enum ReferenceKind
{
    /// <summary>
    /// Hull references the parts are placed against.
    /// </summary>
    Frame,
    Longitudinal,
    Deck
}
