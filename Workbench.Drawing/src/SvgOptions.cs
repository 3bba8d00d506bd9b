namespace Workbench.Drawing;

/// <summary>How <see cref="SvgWriter"/> renders a sheet.</summary>
public sealed class SvgOptions
{
    /// <summary>Room round the drawing's bounds, in drawing units.</summary>
    public double Margin { get; set; } = 2;

    /// <summary>A paper size in millimetres; the page from the origin replaces the fitted bounds.</summary>
    public (double Width, double Height)? Paper { get; set; }

    /// <summary>A fill behind the drawing; null leaves it transparent.</summary>
    public string? Background { get; set; }

    /// <summary>The colour of layers whose ACI colour has no entry of its own, such as 7.</summary>
    public string? Foreground { get; set; } = "#000000";

    public bool Grayscale { get; set; }

    /// <summary>Line weights in drawing units (millimetres on paper) rather than screen pixels.</summary>
    public bool WeightsInDrawingUnits { get; set; }

    /// <summary>Screen pixels per millimetre of line weight, 96 dpi by default.</summary>
    public double PixelsPerWeightMm { get; set; } = 96 / 25.4;

    /// <summary>Writes each entity's Tag and Group as data-tag and data-group.</summary>
    public bool DataAttributes { get; set; }

    /// <summary>The smallest text height written.</summary>
    public double MinTextHeight { get; set; }
}
