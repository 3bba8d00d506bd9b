// Stand-in for ACadSharp (not served here): the table entries the project calls, written from those calls.
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.Tables;

public abstract class TableEntry : CadObject
{
    protected TableEntry(string name) => Name = name;
    public string Name { get; }
}

public sealed class Layer : TableEntry
{
    public Layer(string name) : base(name) { }
    public Color Color { get; set; } = new(7);
    public LineWeightType LineWeight { get; set; } = LineWeightType.Default;
}

public sealed class LineType : TableEntry
{
    public LineType(string name) : base(name) { }
    public string Description { get; set; } = "";
    internal List<Segment> Segments { get; } = new();
    public void AddSegment(Segment segment) => Segments.Add(segment);

    /// <summary>One element of the pattern: a dash (positive length), a gap (negative) or a dot (zero).</summary>
    public sealed class Segment
    {
        public double Length { get; set; }
    }
}

public sealed class TextStyle : TableEntry
{
    public TextStyle(string name) : base(name) { }
    /// <summary>The font file (group 3).</summary>
    public string Filename { get; set; } = "";
}

/// <summary>A block: its name, its entities and (from the BLOCK entity) its base point.</summary>
public sealed class BlockRecord : TableEntry
{
    internal BlockRecord(string name) : base(name) { }
    public List<Entity> Entities { get; } = new();
    internal XYZ BasePoint { get; set; }
}
