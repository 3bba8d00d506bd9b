/*
 * Tests the project package format directly. The writer builds a package entry by entry, and the
 * package only appears under its final name on Complete. The reader sorts the entries into models,
 * comments, weights, sheets and images. The reader's refusals are checked against hand-made ZIPs
 * built with CoreReviewTests.Zip.
 */
using System.Text;
using Workbench.Core.Project;
using Xunit;

namespace Workbench.Tests;

public sealed class CoreProjectTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, deleted again on Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wb-pack-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public void PackageWrittenIsReadBack()
    {
        var path = Path.Combine(_dir, "Ship 7.workbench");
        // The second argument is the application version that the manifest records.
        using (var w = new ProjectPackageWriter(path, "9.9"))
        {
            w.AddEntry(PackageFormat.EntryNameFor("hull.ifc"), B("ISO-10303-21;"));
            w.AddEntry(PackageFormat.CommentsEntry, B("{\"comments\":[]}"));
            w.AddEntry(PackageFormat.WeightsEntry, B("{\"version\":1}"));
            w.AddEntry(PackageFormat.SheetsFolder + "a.dxf", B("0\nEOF"));
            w.AddEntry("snap.jpg", new byte[] { 1, 2 });
            // An entry name differing only in case from an existing one is refused.
            Assert.Throws<InvalidOperationException>(() => w.AddEntry("IFCS/HULL.IFC", B("")));
            // A name that climbs out of the package is refused.
            Assert.Throws<ArgumentException>(() => w.AddEntry("../x.ifc", B("")));
            Assert.False(File.Exists(path));              // nothing under the final name until Complete
            w.Complete();
        }
        // Complete leaves no temporary file behind next to the package.
        Assert.False(File.Exists(path + ".tmp"));

        using var r = ProjectPackageReader.Open(path);
        Assert.Equal((PackageFormat.ProjectName, PackageFormat.ProjectVersion, "9.9", false),
            (r.Manifest.Format, r.Manifest.Version, r.Manifest.AppVersion, r.Manifest.IsLegacy));
        // The project name is the package file name without its extension.
        Assert.Equal("Ship 7", r.Info!.Name);
        Assert.Equal("{\"comments\":[]}", r.CommentsJson);
        Assert.Equal("{\"version\":1}", r.WeightsJson);
        Assert.Equal("IFCs/hull.ifc", Assert.Single(r.IfcEntries));
        Assert.Equal(B("0\nEOF"), r.SheetFiles["Sheets/a.dxf"]);
        Assert.Equal(new byte[] { 1, 2 }, r.Images["snap.jpg"]);
        using var ifc = new StreamReader(r.OpenEntry("IFCs/hull.ifc"));
        Assert.Equal("ISO-10303-21;", ifc.ReadToEnd());
    }

    [Fact]
    public void AbandonedWriteLeavesNothing()
    {
        var path = Path.Combine(_dir, "p.workbench");
        // Disposing without Complete removes everything, leaving the folder empty.
        using (var w = new ProjectPackageWriter(path, "1")) w.AddEntry("a.ifc", B("x"));
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
    }

    /// <summary>
    /// The cases cover a newer project version, a newer old-format version, an unknown format, a
    /// missing version, a package without models and a file that is no ZIP; the last case is an
    /// old-format package that opens.
    /// </summary>
    [Theory]
    [InlineData("""{"format":"Workbench.Project","version":3}""", true, "only supports up to version 2")]
    [InlineData("""{"format":"IFCViewer.Package","version":2}""", true, "only supports up to version 1")]
    [InlineData("""{"format":"Other","version":1}""", true, "unknown package format")]
    [InlineData("""{"format":"Workbench.Project"}""", true, "no \"version\"")]
    [InlineData("""{"format":"Workbench.Project","version":2}""", false, "no IFC files")]
    [InlineData(null, true, "not a valid ZIP")]
    [InlineData("""{"format":"IFCViewer.Package","version":1}""", true, null)]      // the 1.0 product's package opens
    public void ReaderRefusesWhatItCannotRead(string? version, bool withIfc, string? refusal)
    {
        var path = Path.Combine(_dir, "in.workbench");
        var entries = new List<(string, string)>();
        if (withIfc) entries.Add(("IFCs/a.ifc", "x"));
        if (version is not null) entries.Add((PackageFormat.VersionEntry, version));
        // A null version writes plain bytes instead of a ZIP.
        File.WriteAllBytes(path, version is null ? B("not a zip") : CoreReviewTests.Zip(entries.ToArray()).ToArray());

        if (refusal is null)
        {
            using var r = ProjectPackageReader.Open(path);
            Assert.True(r.Manifest.IsLegacy);
        }
        else Assert.Contains(refusal, Assert.Throws<PackageFormatException>(() => ProjectPackageReader.Open(path)).Message);
    }
}
