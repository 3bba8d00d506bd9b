namespace Workbench.Drawing.Sheets;

/// <summary>
/// The project's title-block values, shared by every sheet; <see cref="Extra"/> holds further
/// fields by name and wins over the named ones.
/// </summary>
public sealed class SheetProject
{
    public string Project { get; set; } = "";
    public string Client { get; set; } = "";
    public string Owner { get; set; } = "";
    public string ProjectNumber { get; set; } = "";
    public string YardNumber { get; set; } = "";
    public string Revision { get; set; } = "";
    public string Date { get; set; } = "";
    public string Drawn { get; set; } = "";
    public string Checked { get; set; } = "";
    public string Approved { get; set; } = "";
    public string Company { get; set; } = "";
    public string Spec { get; set; } = "";
    /// <summary>The note written beside the sleeves.</summary>
    public string SleeveNote { get; set; } = "";
    public Dictionary<string, string> Extra { get; } = new(StringComparer.OrdinalIgnoreCase);
}
