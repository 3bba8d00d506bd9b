/*
 * Round-trips a project through its package file using the main window. Models, spool moves,
 * weight settings and an imported sheet template are saved, then checked after reopening, either
 * in a new window or directly through ProjectPackageReader and ZipArchive. A package whose version
 * entry claims a newer format is refused without touching the open project. The save prompt on
 * closing is answered through the window's replaceable delegate.
 */
using System.IO.Compression;
using System.Windows.Forms;
using Workbench.App;
using Workbench.Core.Project;
using Workbench.Drawing;
using Workbench.Drawing.Sheets;
using Xunit;

namespace Workbench.Tests;

public class AppProjectTests : AppTestBase
{
    /// <summary>
    /// The stub holds only the STEP header, which is enough for the window to list the file; it is
    /// written into the test's own folder.
    /// </summary>
    private string Ifc(string name)
    {
        string path = Path.Combine(_dir, name + ".ifc");
        File.WriteAllText(path, "ISO-10303-21;");
        return path;
    }

    [Fact]
    public void SavedProjectReopensFromItsPackageAndANewerOneIsRefused() => OnUiThread(() =>
    {
        string pkg = Path.Combine(_dir, "ship.workbench");
        var licence = Licence(true);
        // Every window in this test shares one licence manager, and Shown moves the thread onto
        // its own continuation pump.
        MainForm Open(params string[] files) => Shown(new MainForm(files, licence));
        using (var form = Open(Ifc("a"), Ifc("b")))
        {
            // The edit moves part P3 into spool S9, giving the package spool data that the later
            // check looks for.
            Post(form, "{\"type\":\"spools\",\"action\":\"edits\",\"model\":\"a.ifc\",\"edits\":{\"moves\":{\"P3\":\"S9\"}}}");
            Post(form, "{\"type\":\"weights\",\"action\":\"settings\",\"settings\":{\"basis\":\"Wet\"}}");
            // Given a path, SaveProject writes the package there and completes with true on
            // success.
            Assert.True(Until(form.SaveProject(false, pkg)));
        }
        using var again = Open(pkg);
        Assert.Equal(new[] { "a.ifc", "b.ifc" }, Files(again).Keys);
        // The reopened models are embedded in the package, so the pushed file list carries no
        // Referenced marker.
        Assert.DoesNotContain("Referenced", Page(again).Scripts.Last(s => s.StartsWith("window.workbenchFiles")));

        // Saved over its own file: the embedded models come from the open package, the moves and weights as opened.
        again.AddFile(Ifc("c"));
        // Without a path, the project is saved over the package it was opened from.
        Assert.True(Until(again.SaveProject(false)));
        using (var r = ProjectPackageReader.Open(pkg))
        {
            Assert.Equal(new[] { "IFCs/a.ifc", "IFCs/b.ifc", "IFCs/c.ifc" }, r.IfcEntries);
            Assert.Contains("\"S9\"", r.PipingJson);
            Assert.Contains("\"Wet\"", r.WeightsJson);
        }

        // The version entry is rewritten to version 3, one past the highest version the reader
        // accepts.
        using (var zip = new ZipArchive(File.Open(pkg, FileMode.Open), ZipArchiveMode.Update))
        {
            zip.GetEntry(PackageFormat.VersionEntry)!.Delete();
            using var w = new StreamWriter(zip.CreateEntry(PackageFormat.VersionEntry).Open());
            w.Write("{\"format\":\"Workbench.Project\",\"version\":3}");
        }
        again.AddFile(Ifc("d"));
        // Not run to the end: the refusal is a message box queued on the window.
        _ = again.OpenProjectAsync(pkg);
        // The file list still shows c and d, so the refusal left the current project in place.
        Assert.Equal(new[] { "a.ifc", "b.ifc", "c.ifc", "d.ifc" }, Files(again).Keys);
    });

    [Fact]
    public void AProjectsOwnSheetTemplateComesBackWhereItIsMissing() => OnUiThread(() =>
    {
        // A random template name keeps this test's folder apart from any other template in the
        // per-user templates location.
        string name = "tb" + Guid.NewGuid().ToString("N"), dxf = Path.Combine(_dir, name + ".dxf"), pkg = Path.Combine(_dir, "t.workbench");
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Workbench", "templates", name);
        DxfSheetWriter.Write(SheetComposer.Compose(SheetTemplates.Standard(), new SheetContent()).Sheet, dxf, 210);
        var licence = Licence(true);
        try
        {
            using (var form = Shown(new MainForm([Ifc("a")], licence)))
            {
                Until(form.ImportTemplateAsync(dxf));
                Assert.True(Until(form.SaveProject(false, pkg)));
            }
            // Removing the template folder forces the reopened project to restore it from the
            // package.
            Directory.Delete(folder, true);
            using var again = Shown(new MainForm([pkg], licence));
            // Reopening writes titleblock.dxf back into the template's folder.
            Until(() => File.Exists(Path.Combine(folder, "titleblock.dxf")));
            Assert.Contains("\"name\":\"" + name + "\"", Page(again).Scripts.Last(s => s.StartsWith("window.workbenchIso && window.workbenchIso.templates(")));
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    });

    /// <summary>
    /// Cancel keeps the window, and the package keeps one model; No closes without saving, still
    /// one; Yes writes b into the package before closing, giving two.
    /// </summary>
    [Theory]
    [InlineData(DialogResult.Cancel, false, 1)]
    [InlineData(DialogResult.No, true, 1)]
    [InlineData(DialogResult.Yes, true, 2)]
    public void ClosingWithUnsavedChangesAsks(DialogResult answer, bool closes, int saved) => OnUiThread(() =>
    {
        string pkg = Path.Combine(_dir, "p.workbench");
        using var form = Window(true, Ifc("a"));
        Until(form.SaveProject(false, pkg));
        form.AddFile(Ifc("b"));
        string? asked = null;
        // The delegate replaces the dialog and records which package name the question offered.
        form._askSaveChanges = what => { asked = what; return answer; };
        form.Close();
        // Yes closes once the package is written.
        if (answer == DialogResult.Yes) Until(() => form.IsDisposed);
        Assert.Equal("p.workbench", asked);
        Assert.Equal(closes, form.IsDisposed);
        using var r = ProjectPackageReader.Open(pkg);
        Assert.Equal(saved, r.IfcEntries.Count);
    });
}
