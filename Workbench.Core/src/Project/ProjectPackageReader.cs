using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Workbench.Core.Project;

/// <summary>
/// Reads the zip container of a project package: the manifest, the project
/// sidecar files, the IFC models, the sheet drawings and the snapshot images.
/// </summary>
public sealed class ProjectPackageReader : IDisposable
{
    public PackageManifest Manifest { get; private set; } = default!;
    public ProjectInfo? Info { get; private set; }
    public string? CommentsJson { get; private set; }
    public string? ViewsJson { get; private set; }
    public string? PipingJson { get; private set; }
    public string? WeightsJson { get; private set; }

    /// <summary>Sheet files keyed by their full entry name under Sheets/.</summary>
    public IReadOnlyDictionary<string, byte[]> SheetFiles { get; private set; } = new Dictionary<string, byte[]>();

    /// <summary>Full entry names of the packaged IFC models, in file order.</summary>
    public IReadOnlyList<string> IfcEntries { get; private set; } = Array.Empty<string>();

    /// <summary>Snapshot images keyed by bare file name (viewpoint snapshots).</summary>
    public IReadOnlyDictionary<string, byte[]> Images { get; private set; } = new Dictionary<string, byte[]>();

    private readonly Stream _file;
    private readonly ZipArchive _zip;

    /// <summary>Entries up to this size are buffered in memory; larger ones go to a temp file.</summary>
    public const int MemoryEntryLimit = 8 * 1024 * 1024;

    /// <summary>
    /// Private so a reader only exists after Open has loaded and validated the manifest and at
    /// least one IFC entry.
    /// </summary>
    private ProjectPackageReader(Stream file, ZipArchive zip) { _file = file; _zip = zip; }

    public static ProjectPackageReader Open(string path)
    {
        // The file stays open, for reading, and for replacing by a save over it, for the reader's
        // lifetime, so entries can be opened on demand and a package of any size is read.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        ZipArchive? zip = null;
        try
        {
            // The archive takes ownership of the file (leaveOpen false), so from here on
            // disposing the archive also releases the file stream.
            zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: false);
            var reader = new ProjectPackageReader(file, zip);
            reader.Load();
            return reader;
        }
        catch (InvalidDataException) when (zip is null)
        {
            file.Dispose();
            throw new PackageFormatException("this file is not a valid ZIP package.");
        }
        catch
        {
            // Once the archive exists it owns the file stream, so disposing the archive alone is
            // enough.
            if (zip is not null) zip.Dispose(); else file.Dispose();
            throw;
        }
    }

    /// <summary>Quick manifest read for the recent-projects list.</summary>
    public static PackageManifest? TryReadManifest(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry(PackageFormat.VersionEntry);
            if (entry is null) return null;
            using var reader = new StreamReader(entry.Open(), Encoding.UTF8, true);
            return ParseManifest(reader.ReadToEnd());
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Opens one entry as a seekable stream.
    ///
    /// Entries up to <see cref="MemoryEntryLimit"/> are buffered in memory; larger
    /// ones are copied to a temp file that is deleted when the stream is closed.
    ///
    /// The caller owns the stream and disposes it.
    /// </summary>
    public Stream OpenEntry(string fullName)
    {
        var entry = _zip.GetEntry(fullName)
                    ?? throw new FileNotFoundException("Entry not found in package: " + fullName);
        if (entry.Length <= MemoryEntryLimit)
        {
            // A minimum capacity of 16 avoids a zero-sized buffer for empty entries; the cast
            // cannot overflow because Length is at most MemoryEntryLimit here.
            var ms = new MemoryStream((int)Math.Max(entry.Length, 16));
            using (var src = entry.Open()) src.CopyTo(ms);
            ms.Position = 0;
            return ms;
        }
        // CreateNew with a fresh GUID name never reuses an existing file, and DeleteOnClose
        // removes it when the caller disposes the stream.
        var temp = new FileStream(Path.Combine(Path.GetTempPath(), "workbench-" + Guid.NewGuid().ToString("N") + ".tmp"),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, bufferSize: 80 * 1024,
            FileOptions.DeleteOnClose | FileOptions.SequentialScan);
        try
        {
            using var src = entry.Open();
            src.CopyTo(temp);
            temp.Position = 0;
            return temp;
        }
        catch
        {
            // Disposing on a failed copy also deletes the temp file, since it was opened with
            // DeleteOnClose.
            temp.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // The archive goes first; disposing the file stream again afterwards is harmless.
        _zip.Dispose();
        _file.Dispose();
    }

    /// <summary>
    /// Version.json is checked before any other entry is read, so an unsupported format version
    /// fails before content is touched.
    /// </summary>
    private void Load()
    {
        var versionEntry = _zip.GetEntry(PackageFormat.VersionEntry)
            ?? throw new PackageFormatException("Version.json is missing — this is not a Workbench or IFC Viewer package.");
        Manifest = ParseManifest(ReadText(versionEntry));

        var ifc = new List<string>();
        var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var sheetFiles = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var entry in _zip.Entries)
        {
            if (entry.FullName.EndsWith('/')) continue;                    // folder marker

            var fileName = Path.GetFileName(entry.FullName);
            // Sidecar names match case-insensitively and in any folder; if two entries share a
            // name, the later one in archive order wins.
            var lower = fileName.ToLowerInvariant();
            if (lower == "comments.json") { CommentsJson = ReadText(entry); continue; }
            if (lower == "views.json") { ViewsJson = ReadText(entry); continue; }
            if (lower == "project.json") { Info = ParseInfo(ReadText(entry)); continue; }
            if (lower == "piping.json") { PipingJson = ReadText(entry); continue; }
            if (lower == "weights.json") { WeightsJson = ReadText(entry); continue; }

            // Sheet drawings under Sheets/ are held raw as bytes.
            if (entry.FullName.StartsWith(PackageFormat.SheetsFolder, StringComparison.Ordinal) && lower.EndsWith(".dxf", StringComparison.Ordinal))
            {
                using var stream = entry.Open();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                sheetFiles[entry.FullName] = ms.ToArray();
                continue;
            }
            if (lower.EndsWith(".ifc", StringComparison.Ordinal)) { ifc.Add(entry.FullName); continue; }
            if (lower.EndsWith(".jpg", StringComparison.Ordinal) || lower.EndsWith(".jpeg", StringComparison.Ordinal))
            {
                using var stream = entry.Open();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                // Keyed by bare file name, so two JPEGs with the same name in different folders
                // leave only the last one.
                images[fileName] = ms.ToArray();
            }
        }
        // A package without any IFC model is rejected even if the manifest is valid.
        if (ifc.Count == 0) throw new PackageFormatException("the package contains no IFC files.");
        IfcEntries = ifc;
        Images = images;
        SheetFiles = sheetFiles;
    }

    private static PackageManifest ParseManifest(string json)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(json).RootElement; }
        catch (JsonException e)
        {
            throw new PackageFormatException("Version.json is not valid JSON — " + e.Message);
        }
        // A missing or non-string format reaches MaxSupportedVersion as null.
        var format = root.TryGetProperty("format", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
        if (!root.TryGetProperty("version", out var v) || !v.TryGetInt32(out var version))
            throw new PackageFormatException("Version.json has no \"version\" number.");
        var max = PackageFormat.MaxSupportedVersion(format);
        if (max is null) throw new PackageFormatException("unknown package format \"" + format + "\".");
        // Older versions are accepted; only a version newer than the format's maximum is refused.
        if (version > max)
            throw new PackageFormatException(
                "this package is format version " + version + ", but this Workbench only supports up to version " + max + ". Please update Workbench.");
        return new PackageManifest(
            format, version,
            root.TryGetProperty("appVersion", out var a) ? a.GetString() : null,
            root.TryGetProperty("created", out var c) ? c.GetString() : null);
    }

    private static ProjectInfo? ParseInfo(string json)
    {
        // A malformed Project.json leaves Info null instead of failing the whole open.
        try { return JsonSerializer.Deserialize<ProjectInfo>(json, PackageFormat.Json); }
        catch (JsonException) { return null; }
    }

    private static string ReadText(ZipArchiveEntry entry)
    {
        // The final true detects a byte order mark, so UTF-16 sidecars are also decoded.
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8, true);
        return reader.ReadToEnd();
    }
}
