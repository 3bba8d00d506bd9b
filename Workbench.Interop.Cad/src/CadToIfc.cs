namespace Workbench.Interop.Cad;

/// <summary>
/// One CAD file worked all the way through: read, written to IFC, attributes
/// surfaced for viewing.
/// </summary>
public static class CadToIfc
{
    /// <summary>
    /// Converts one CAD file. A CAD file that reads cleanly but holds nothing
    /// usable gets no IFC written and says so rather than holding a file that is
    /// technically valid but empty.
    /// </summary>
    /// <param name="ifcPath">
    /// If given, the IFC is written there. Otherwise the path is chosen
    /// automatically, sitting next to the source.
    /// </param>
    public static ImportResult Convert(string path, string? ifcPath = null)
    {
        var model = CadDwgDxfReader.Read(path);
        var result = new ImportResult
        {
            SourcePath = path,
            Entities = model.EntityCount,
            Layers = model.Layers.Count,
            Blocks = model.BlockInstances.Count,
        };
        result.Issues.AddRange(model.Warnings);

        // Block members count as entities, so a file holding only block content with members still
        // produces an IFC.
        if (model.EntityCount == 0)
        {
            result.Issues.Add($"Nothing in {Path.GetFileName(path)} could be read as geometry, so no IFC was written.");
            return result;
        }

        // An explicit path is used as given, even if a file already exists there.
        var ifc = ifcPath ?? FreeIfcPath(path);
        InteropIfcWriter.Write(ifc, Path.GetFileNameWithoutExtension(path), model);
        result.IfcPath = ifc;
        return result;
    }

    /// <summary>
    /// Next to the source, but never on top of it and never on top of an
    /// unrelated file that happens to share the name — a user may well have a
    /// real .ifc in the folder already.
    /// </summary>
    public static string FreeIfcPath(string sourcePath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(sourcePath);
        var candidate = Path.Combine(dir, stem + ".ifc");
        var n = 2;
        // An existing IFC this import wrote, from a previous conversion of the
        // same file, is the one case that is safe to simply replace.
        while (File.Exists(candidate) && !MadeByThisImport(candidate))
            candidate = Path.Combine(dir, $"{stem} ({n++}).ifc");
        return candidate;
    }

    private static bool MadeByThisImport(string path)
    {
        try
        {
            // Only the first 2048 characters are checked, so the marker must appear near the top
            // of the file to be recognised.
            using var reader = new StreamReader(path);
            char[] head = new char[2048];
            int read = reader.Read(head, 0, head.Length);
            return new string(head, 0, read).Contains(InteropIfcWriter.ApplicationName, StringComparison.Ordinal);
        }
        catch (IOException) { return false; }
    }
}
