using System.Text.Json;
using Workbench.Core.Documents;
using Workbench.Core.Project;

namespace Workbench.App;

// The models of the document: added from the dialog, the command line and other launches;
// every change is pushed to the page as the file list.
public partial class MainForm : Form
{
    private void AddFilesDialog()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Add IFC files",
            Filter = "IFC (*.ifc)|*.ifc|All files (*.*)|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        foreach (var file in dlg.FileNames) AddFile(file);
    }

    /// <summary>Adds a file on disk as a model, known by its file name.</summary>
    internal void AddFile(string path)
    {
        path = Path.GetFullPath(path);
        _doc.Add(Path.GetFileName(path), new ModelSource(ModelSourceKind.Referenced, path));
    }

    private void RemoveModelsByKey(List<string> keys) => _doc.RemoveModels(keys.Select(_doc.Find).OfType<ModelEntry>().ToList());

    /// <summary>Project packages are opened as the project; every other file is added as a model.</summary>
    internal async Task OpenStartupFilesAsync(string[] files)
    {
        foreach (var file in files)
        {
            string ext = Path.GetExtension(file);
            if (ext.Equals(PackageFormat.ProjectExtension, StringComparison.OrdinalIgnoreCase) || ext.Equals(PackageFormat.LegacyExtension, StringComparison.OrdinalIgnoreCase))
                await OpenProjectAsync(file);
            else
                AddFile(file);
        }
    }

    private void PushFileList()
    {
        var files = _doc.Models.Select(m => new { key = m.Key, visible = m.Visible, kind = m.Source.Kind.ToString(), location = m.Source.Location });
        Js("window.workbenchFiles && window.workbenchFiles.set(" + JsonSerializer.Serialize(files) + ")");
    }

    private void FitAll() => Js("window.workbenchViewer && window.workbenchViewer.fitAll()");
}
