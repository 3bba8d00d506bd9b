using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Workbench.Core.Project;

/// <summary>
/// Assembles a project package.
///
/// Version.json and Project.json are written first, then the entries the caller
/// adds. Written to a temp file and renamed on <see cref="Complete"/>, so a
/// half-written package is never left under the final name.
/// </summary>
public sealed class ProjectPackageWriter : IDisposable
{
    private readonly string _finalPath;
    private readonly string _tempPath;
    private FileStream? _stream;
    private ZipArchive? _zip;
    /// <summary>
    /// Names compare case-insensitively, so "a.ifc" and "A.IFC" count as duplicates, matching the
    /// reader's case-insensitive lookups.
    /// </summary>
    private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);

    public ProjectPackageWriter(string finalPath, string appVersion, ProjectInfo? info = null)
    {
        _finalPath = finalPath;
        // The temp path sits beside the final file, so the rename in Complete stays on the same
        // volume.
        _tempPath = finalPath + ".tmp";
        _stream = new FileStream(_tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        _zip = new ZipArchive(_stream, ZipArchiveMode.Create, leaveOpen: false);

        // The manifest always records format "Workbench.Project" version 2; the reader rejects it
        // if its maximum for that format is lower.
        var manifest = new PackageManifest(PackageFormat.ProjectName, PackageFormat.ProjectVersion,
            appVersion, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
        AddEntry(PackageFormat.VersionEntry, Serialize(manifest));
        AddEntry(PackageFormat.ProjectEntry, Serialize(info ?? new ProjectInfo(
            Path.GetFileNameWithoutExtension(finalPath), manifest.Created, manifest.Created)));
    }

    public bool IsOpen => _zip is not null;

    /// <summary>
    /// Adds a large entry from a stream — e.g. an IFC file, which can be
    /// gigabytes — without buffering it.
    /// </summary>
    public void AddEntry(string name, Stream content)
    {
        var zip = _zip ?? throw new InvalidOperationException("The package is already closed.");
        ValidateName(name);
        // The name is recorded before the entry is written, so a failed copy still blocks a retry
        // under that name.
        if (!_names.Add(name)) throw new InvalidOperationException("Duplicate entry: " + name);

        // JPEGs are already compressed, so they are stored as they are.
        var level = name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? CompressionLevel.NoCompression
            : CompressionLevel.Optimal;
        var entry = zip.CreateEntry(name, level);
        using var stream = entry.Open();
        content.CopyTo(stream);
    }

    public void AddEntry(string name, byte[] content)
    {
        using var ms = new MemoryStream(content, false);
        AddEntry(name, ms);
    }

    /// <summary>Finishes the archive and moves it into place. The only way to produce a readable package.</summary>
    public void Complete()
    {
        if (_zip is null) throw new InvalidOperationException("The package is already closed.");
        // The zip must be disposed before the move because its central directory is only written
        // on dispose. It is disposed here first, so a failure to write it stops the move.
        _zip.Dispose();
        CloseStreams();
        // overwrite true replaces an existing package at the final path.
        File.Move(_tempPath, _finalPath, overwrite: true);
    }

    /// <summary>Abandons the write, leaving no package behind.</summary>
    public void Abort()
    {
        // Once Complete or Abort has run both fields are null, so repeated calls and Dispose do
        // nothing.
        if (_zip is null && _stream is null) return;
        CloseStreams();
        try { if (File.Exists(_tempPath)) File.Delete(_tempPath); } catch (IOException) { }
    }

    public void Dispose() => Abort();

    private void CloseStreams()
    {
        // IOExceptions are swallowed so that closing always finishes; Complete has already
        // finished the zip itself, so its failure is reported there.
        try { _zip?.Dispose(); } catch (IOException) { }
        try { _stream?.Dispose(); } catch (IOException) { }
        _zip = null;
        _stream = null;
    }

    // Entry names must be simple relative names: no directory traversal, no
    // rooted/absolute path, no backslash, and no empty, "." or ".." path part.
    private static void ValidateName(string name)
    {
        if (string.IsNullOrEmpty(name)
            || name.Contains('\\')
            || name.StartsWith('/') || name.EndsWith('/')
            || name.Split('/').Any(part => part is "" or "." or ".."))
        {
            throw new ArgumentException("Invalid entry name: " + name, nameof(name));
        }
    }

    private static byte[] Serialize<T>(T value)
    {
        // Output is UTF-8 without a byte order mark and ends in a CRLF.
        var json = JsonSerializer.Serialize(value, PackageFormat.Json) + "\r\n";
        return new UTF8Encoding(false).GetBytes(json);
    }
}
