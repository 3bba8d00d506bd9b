namespace Workbench.Drawing;

/// <summary>How a raster picture is stored in a generated DXF.</summary>
public enum DxfPictureMode
{
    /// <summary>The picture is embedded as an OLE object.</summary>
    EmbeddedOle,
    /// <summary>The image stays beside the DXF file.</summary>
    FileBeside,
}

/// <summary>AutoCAD colour index values.</summary>
public static class AciColor
{
    /// <summary>Black on a light background, white on a dark one.</summary>
    public const int White = 7;
}

public enum LineStyle { Continuous, Dashed, Center, Dotted }

public enum TextAnchor { Left, Center, Right }

/// <summary>Minimum sizes for plotted drawings.</summary>
public static class TextSize
{
    /// <summary>Minimum cap height in millimetres.</summary>
    public const double MinCapMm = 1.6;
    /// <summary>TEXT height in sheet units (em = MinCapMm / CapRatio).</summary>
    public const double MinEm = 2.23463687150838;
    /// <summary>Cap-height / text-height ratio.</summary>
    public const double CapRatio = 0.716;
}
