namespace Workbench.Drawing;

/// <summary>A named layer: its ACI colour and its line weight in millimetres.</summary>
public sealed record Layer(string Name, int Color, double Weight);

/// <summary>
/// A drawing sheet: its layers in drawing order and the entities on them. Coordinates are
/// millimetres with y pointing down.
/// </summary>
public sealed class IsoSheet
{
    private readonly List<Layer> _layers = new();
    private readonly List<IsoEntity> _entities = new();

    public string? Title { get; set; }

    public IReadOnlyList<Layer> Layers => _layers;

    public IReadOnlyList<IsoEntity> Entities => _entities;

    /// <summary>Adds the entity and hands it back.</summary>
    public T Add<T>(T entity) where T : IsoEntity
    {
        _entities.Add(entity);
        return entity;
    }

    /// <summary>Adds a layer; a name already present keeps its first colour and weight.</summary>
    public void AddLayer(string name, int aci, double weightMm)
    {
        if (FindLayer(name) is null) _layers.Add(new Layer(name, aci, weightMm));
    }

    public Layer? FindLayer(string name) => _layers.FirstOrDefault(l => l.Name == name);

    public int RemoveAll(Predicate<IsoEntity> match) => _entities.RemoveAll(match);

    /// <summary>
    /// The smallest box round every entity (arcs by their true extent, texts by their estimated
    /// box), or null when the sheet holds nothing.
    /// </summary>
    public (Pt, Pt)? Bounds()
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        void Take(Pt p) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
        foreach (var e in _entities)
        {
            switch (e)
            {
                case IsoLine l: Take(l.A); Take(l.B); break;
                case IsoPolyline pl: foreach (var p in pl.Points) Take(p); break;
                // The control point bounds the curve, so the box may be a little generous.
                case IsoBezier b: Take(b.A); Take(b.Control); Take(b.B); break;
                case IsoCircle c: Take(c.Center - new Pt(c.Radius, c.Radius)); Take(c.Center + new Pt(c.Radius, c.Radius)); break;
                case IsoArc a:
                    Take(a.At(a.StartAngle)); Take(a.At(a.EndAngle));
                    // Each quarter point the sweep passes is an extreme of the arc.
                    for (var q = Math.Ceiling(a.StartAngle / 90) * 90; q < a.StartAngle + a.Sweep; q += 90) Take(a.At(q));
                    break;
                case IsoImage i: Take(i.Min); Take(i.Max); break;
                case IsoText t:
                {
                    // 0.6 of the height per character, from the baseline up a full height, turned
                    // with the text (anticlockwise on the sheet).
                    var w = t.Value.Length * 0.6 * t.Height;
                    var x = t.Anchor switch { TextAnchor.Center => -w / 2, TextAnchor.Right => -w, _ => 0 };
                    var r = t.Rotation * Math.PI / 180;
                    foreach (var (dx, dy) in new[] { (x, 0.0), (x + w, 0.0), (x + w, -t.Height), (x, -t.Height) })
                        Take(t.At + new Pt(dx * Math.Cos(r) + dy * Math.Sin(r), -dx * Math.Sin(r) + dy * Math.Cos(r)));
                    break;
                }
            }
        }
        return x0 > x1 ? null : (new Pt(x0, y0), new Pt(x1, y1));
    }
}
