// Stand-in for ACadSharp (not served here): DWG is not supported by this build's stand-in. Reading a .dwg and DwgWriter refuse with NotSupportedException; DXF is read and written for real.
namespace ACadSharp.IO;

public static class CadReaderFactory
{
    /// <summary>A reader for a .dxf (ASCII); a .dwg is refused.</summary>
    public static DxfReader CreateReader(string path) =>
        string.Equals(Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase)
            ? throw new NotSupportedException(Refusal(path))
            : new DxfReader(path);

    internal static string Refusal(string path) =>
        $"{Path.GetFileName(path)}: DWG is not supported by this build's stand-in for ACadSharp; save the drawing as DXF.";
}

public sealed class DwgWriter : IDisposable
{
    private readonly string path;

    public DwgWriter(string path, CadDocument document) => this.path = path;

    public void Write() => throw new NotSupportedException(CadReaderFactory.Refusal(path));

    public void Dispose() { }
}
