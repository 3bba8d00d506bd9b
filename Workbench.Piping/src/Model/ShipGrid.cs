using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Workbench.Piping.Model;

/// <summary>A numbered frame and the extent of its measured crossings along X.</summary>
public readonly record struct FrameExtent(int Number, double MinX, double MaxX);

/// <summary>
/// With no frames the spacing is zero, and HasFrames is false.
/// </summary>
public sealed class ShipGrid {
  /// <summary>The frame spacing is accepted only within plausible ship limits.</summary>
  private const double MinSpacingMm = 300, MaxSpacingMm = 1500;

  public ShipGrid(double frameSpacingMm, double frameZeroX) {
    FrameSpacingMm = frameSpacingMm;
    FrameZeroX = frameZeroX;
  }

  public static ShipGrid None { get; } = new(0, 0);

  private static readonly Regex FrameName =
    new(@"FR[-_ ]?(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  /// <summary>Frame number implied by a file name; null when the name carries none.</summary>
  public static int? FrameNumberOf(string fileName) {
    var m = FrameName.Match(Path.GetFileNameWithoutExtension(fileName));
    return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None,
      CultureInfo.InvariantCulture, out var n) ? n : null;
  }

  /// <summary>Estimates the frame spacing from the slope of each frame's farthest crossing
  /// against its number; None when too few frames are usable or no plausible spacing fits.</summary>
  public static ShipGrid FromFrames(IEnumerable<FrameExtent> frames) {
    // Frames below 3 are dropped, and each frame is reduced to its crossing farthest from zero on
    // either side.
    var usable = frames.Where(f => f.Number >= 3)
      .Select(f => ((double)f.Number, Math.Max(Math.Abs(f.MinX), Math.Abs(f.MaxX)))).ToList();
    // At least three distinct frame numbers are needed for a meaningful slope.
    if (usable.Count < 3 || usable.Select(p => p.Item1).Distinct().Count() < 3) return None;
    var meanN = usable.Average(p => p.Item1);
    var meanFar = usable.Average(p => p.Item2);
    var s = usable.Sum(p => (p.Item1 - meanN) * (p.Item1 - meanN));
    // Least-squares slope of far distance against frame number: e.g. frames 3, 4 and 5 at 1800,
    // 2400 and 3000 give 600 per frame.
    var slope = usable.Sum(p => (p.Item1 - meanN) * (p.Item2 - meanFar)) / s;
    // A flat or falling slope cannot be a spacing.
    if (slope <= 0) return None;
    // The slope is tried as millimetres, then inches, then metres, and the first that lands in 300
    // to 1500 mm wins; 0.6 fails as mm and inches but gives 600 as metres.
    foreach (var unit in Units)
      if (slope * unit >= MinSpacingMm && slope * unit <= MaxSpacingMm)
        return new ShipGrid(slope * unit, 0);
    return None;
  }

  private static readonly double[] Units = [1, 25.4, 1000]; // millimetres, inches, metres

  public double FrameSpacingMm { get; }
  public double FrameZeroX { get; }
  public bool HasFrames => FrameSpacingMm > 0;

  /// <summary>Three readings of a point: X against frames, Y against longitudinals, Z against
  /// decks, falling back to plain coordinates when no reference applies.</summary>
  public IReadOnlyList<string> Describe(Vec3 p, ShipReferences? refs = null) {
    static string N(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
    // refs is dereferenced only after the null fallback below has run.
    bool has(ReferenceKind n, IReadOnlyList<ReferencePlane> planes)
      => planes.Count > 0 || refs!.Zones.Any(z => z.Kind == n);
    refs ??= ShipReferences.Empty;
    var fr = has(ReferenceKind.Frame, refs.Frames);
    var lg = has(ReferenceKind.Longitudinal, refs.Longitudinals);
    var dk = has(ReferenceKind.Deck, refs.Decks);
    var anyRef = fr || lg || dk || HasFrames;
    string x, y, z;
    if (fr) {
      var r = refs.NearestFrame(p);
      x = $"{r.Name} {r.Side}{N(r.Distance)}";
    } else x = HasFrames ? FrameReading(p.X - FrameZeroX) : "X " + N(p.X);
    // Once any reference or frame grid exists, Y and Z always use the nearest longitudinal and
    // deck readings, even without their own planes.
    if (lg || anyRef) {
      var l = refs.NearestLongitudinal(p);
      y = $"{l.Name} {N(l.Distance)} {l.Side}";
    } else y = "Y " + N(p.Y);
    if (dk || anyRef) {
      var d = refs.NearestDeck(p);
      z = $"{d.Name} {N(d.Distance)} {d.Side}";
    } else z = "Z " + N(p.Z);
    return [x, y, z];
  }

  private string FrameReading(double r) {
    // Rounds to the nearest frame, so the offset stays within half a spacing: 1300 mm at 600
    // spacing reads FR2 +100, and 1000 reads FR2 -200.
    var i = (int)Math.Round(r / FrameSpacingMm);
    var d = r - i * FrameSpacingMm;
    return "FR" + i.ToString(CultureInfo.InvariantCulture)
      + (d >= 0 ? " +" : " -") + N(Math.Abs(d));
  }

  private static string N(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
}
