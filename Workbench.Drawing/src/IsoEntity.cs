using System.Collections.Generic;

namespace Workbench.Drawing;

/// <summary>
/// A single drawing primitive.  Every entity carries the name of the
/// layer it belongs to.
/// </summary>
public abstract record IsoEntity(string Layer)
{
    /// <summary>The feature the entity draws (a part id, "view3d"...), which balloons point at.</summary>
    public string? Tag { get; init; }

    /// <summary>The entities that move together, such as one balloon or one dimension.</summary>
    public string? Group { get; init; }
}

/// <summary>
/// A straight line between two points.  Dashing is a property of the line
/// rather than a separate class, so the same geometry can be drawn in either
/// style.
/// </summary>
public sealed record IsoLine(string Layer, Pt A, Pt B, LineStyle Style = LineStyle.Continuous)
    : IsoEntity(Layer);

/// <summary>
/// An open or closed chain of points — enough to draw a polygon by its
/// corners without committing to bezier handles.
/// </summary>
public sealed record IsoPolyline(string Layer, IReadOnlyList<Pt> Points, bool Closed = false, bool Filled = false)
    : IsoEntity(Layer);

/// <summary>
/// A quadratic bezier from A to B with a single control point.
/// </summary>
public sealed record IsoBezier(string Layer, Pt A, Pt Control, Pt B) : IsoEntity(Layer);

/// <summary>
/// A circular arc given as an angular extent rather than two endpoints.
/// Angles are in degrees, and the arc runs from StartAngle to EndAngle in
/// the direction of increasing angle.
/// </summary>
public sealed record IsoArc(string Layer, Pt Center, double Radius, double StartAngle, double EndAngle)
    : IsoEntity(Layer)
{
    /// <summary>
    /// The screen-space point at the polar angle <paramref name="degrees"/>:
    /// 0° is east, 90° is north (the up side of the sheet), and the angle
    /// grows anticlockwise.  Isometric space is y-down, so the y term flips
    /// sign here once and nowhere else.
    /// </summary>
    public Pt At(double degrees) => new(
        Center.X + Radius * Math.Cos(degrees * Math.PI / 180.0),
        Center.Y - Radius * Math.Sin(degrees * Math.PI / 180.0));

    /// <summary>
    /// The angular extent of the arc, swept in the direction of increasing
    /// angle, greater than 0° and at most 360°.  An arc that reads 342°
    /// through to 0° therefore sweeps 18°, not 342°; equal start and end
    /// angles give a full circle.
    /// </summary>
    public double Sweep
    {
        get
        {
            // C# % keeps the dividend's sign, so the first remainder lies in (-360, 360); adding
            // 360 and taking % again maps it into [0, 360). Example: start 350, end 10 gives -340,
            // then 20, so the sweep is 20°.
            var s = ((EndAngle - StartAngle) % 360.0 + 360.0) % 360.0;
            // Any whole-turn difference lands on 0 and becomes a full circle, e.g. start 10, end
            // 370. The test is exact, so nearly equal angles give a tiny sweep instead.
            return s == 0.0 ? 360.0 : s;
        }
    }
}

/// <summary>
/// A raster picture (PNG or JPEG bytes) placed in the frame from Min to Max.
/// </summary>
public sealed record IsoImage(string Layer, Pt Min, Pt Max, byte[] Data, string MediaType, int PixelWidth, int PixelHeight)
    : IsoEntity(Layer)
{
    /// <summary>
    /// The largest box of the picture's own aspect ratio, centred in the frame; the frame itself
    /// when the pixel size is unknown.
    /// </summary>
    public (Pt, Pt) Fitted()
    {
        var w = Max.X - Min.X;
        var h = Max.Y - Min.Y;
        if (PixelWidth <= 0 || PixelHeight <= 0 || w <= 0 || h <= 0) return (Min, Max);
        var k = Math.Min(w / PixelWidth, h / PixelHeight);
        var centre = Pt.Lerp(Min, Max, 0.5);
        var half = new Pt(PixelWidth * k / 2, PixelHeight * k / 2);
        return (centre - half, centre + half);
    }
}
