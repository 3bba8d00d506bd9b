// Stand-in for ACadSharp (not served here): the document, header and table members the project calls, written from those calls.
using System.Collections;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace ACadSharp;

/// <summary>The DXF release a document is written as ($ACADVER).</summary>
public enum ACadVersion { AC1009, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032 }

/// <summary>Line weight in hundredths of a millimetre.</summary>
public enum LineWeightType : short { Default = -3 }

/// <summary>An AutoCAD colour index (ACI).</summary>
public readonly struct Color
{
    public Color(short index) => Index = index;
    internal short Index { get; }
}

public sealed class CadHeader
{
    public ACadVersion Version { get; set; } = ACadVersion.AC1032;
}

/// <summary>
/// A drawing: header, the layer, line type and text style tables, and the model space block
/// (whose entities are <see cref="Entities"/>). A new document holds layer "0".
/// </summary>
public sealed class CadDocument
{
    public CadDocument() => Layers.Add(new Layer("0"));

    public CadDocument(ACadVersion version) : this() => Header.Version = version;

    public CadHeader Header { get; } = new();
    public Table<Layer> Layers { get; } = new();
    public Table<LineType> LineTypes { get; } = new();
    public Table<TextStyle> TextStyles { get; } = new();
    public BlockRecord ModelSpace { get; } = new("*Model_Space");
    public List<Entities.Entity> Entities => ModelSpace.Entities;
}

/// <summary>A symbol table. Names are unique without regard to case: adding a name again replaces the entry in place.</summary>
public sealed class Table<T> : IEnumerable<T> where T : TableEntry
{
    private readonly List<T> entries = new();

    public void Add(T entry)
    {
        var i = entries.FindIndex(e => string.Equals(e.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) entries[i] = entry;
        else entries.Add(entry);
    }

    internal T? Find(string name) => entries.Find(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator<T> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class CadObject
{
    /// <summary>The DXF handle (group 5), read as hexadecimal.</summary>
    public ulong Handle { get; internal set; }
    public ExtendedDataDictionary ExtendedData { get; } = new();
}
