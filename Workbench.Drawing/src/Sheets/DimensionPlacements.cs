using System.Globalization;

namespace Workbench.Drawing.Sheets;

/// <summary>A dimension is identified by its Id when it has one, otherwise by its
/// label and its end points rounded to one decimal.
/// </summary>
public sealed record DimensionItem(Pt A, Pt B, string Text, Pt Across, bool Short = false, string? Id = null)
{
    /// <summary>
    /// The rounding is culture-invariant, so keys are the same under any locale. For example, 12.34
    /// becomes "12.3" and 5.0 becomes "5". Dimensions with the same label whose ends round alike
    /// share a key.
    /// </summary>
    public string Key => Id ?? (Text + "@" + A.X.ToString("0.#", CultureInfo.InvariantCulture) + "," +
                                 A.Y.ToString("0.#", CultureInfo.InvariantCulture) + "," + B.X.ToString("0.#", CultureInfo.InvariantCulture) + "," + B.Y.ToString("0.#", CultureInfo.InvariantCulture));
}

public sealed record DimensionPlacement(string Key, Pt Offset, Pt TextCentre, Pt LineA, Pt LineB);
