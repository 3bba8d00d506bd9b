namespace Workbench.Core.Documents;

/// <summary>Where a model's file is: a file on disk, or an entry of the opened project package.</summary>
public enum ModelSourceKind { Embedded, Referenced }

/// <param name="Location">The file path (Referenced) or the package entry name (Embedded).</param>
public sealed record ModelSource(ModelSourceKind Kind, string Location);

/// <summary>One model of the document, known by its key (the file name, made unique).</summary>
public sealed class ModelEntry
{
    internal ModelEntry(string key, ModelSource source) { Key = key; Source = source; }

    public string Key { get; }
    public ModelSource Source { get; }
    public bool Visible { get; internal set; } = true;
}

/// <summary>
/// The open project: its models, their visibility, and the undo history of those changes.
/// Every change, undone and redone ones included, marks it dirty and raises <see cref="Changed"/>.
/// </summary>
public sealed class WorkbenchDocument
{
    private readonly List<ModelEntry> _models = new();

    public WorkbenchDocument() => History = new DocumentHistory(OnChanged);

    public IReadOnlyList<ModelEntry> Models => _models;
    public DocumentHistory History { get; }
    /// <summary>Null until the project has been saved or opened.</summary>
    public string? FilePath { get; set; }
    public bool IsDirty { get; set; }
    public event EventHandler? Changed;

    public ModelEntry? Find(string? key) => _models.FirstOrDefault(m => m.Key == key);

    /// <summary>Adds a model at the end. A name already in use gets " (2)", " (3)"... before its extension.</summary>
    public ModelEntry Add(string name, ModelSource source)
    {
        string key = name;
        for (int n = 2; Find(key) is not null; n++)
            key = Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name);
        var model = new ModelEntry(key, source);
        History.Do(() => _models.Add(model), () => _models.Remove(model));
        return model;
    }

    /// <summary>Removes the models as one change; undoing it puts each back where it was.</summary>
    public void RemoveModels(IEnumerable<ModelEntry> models)
    {
        var gone = models.Distinct().Select(m => (Model: m, At: _models.IndexOf(m))).Where(x => x.At >= 0).OrderBy(x => x.At).ToList();
        if (gone.Count == 0) return;
        History.Do(
            () => { foreach (var x in gone) _models.Remove(x.Model); },
            () => { foreach (var x in gone) _models.Insert(x.At, x.Model); });
    }

    public void SetVisible(ModelEntry model, bool visible)
    {
        if (model.Visible == visible) return;
        History.Do(() => model.Visible = visible, () => model.Visible = !visible);
    }

    private void OnChanged()
    {
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>The document's changes, each kept as a way to do it again and a way to undo it.</summary>
public sealed class DocumentHistory
{
    private readonly Stack<(Action Redo, Action Undo)> _undo = new(), _redo = new();
    private readonly Action _changed;

    internal DocumentHistory(Action changed) => _changed = changed;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Makes a change and records it; a new change ends what could be redone.</summary>
    internal void Do(Action redo, Action undo)
    {
        redo();
        _undo.Push((redo, undo));
        _redo.Clear();
        _changed();
    }

    /// <summary>Forgets every change: a project just opened has nothing to undo.</summary>
    public void Clear() { _undo.Clear(); _redo.Clear(); }

    public void Undo() => Move(_undo, _redo, c => c.Undo);
    public void Redo() => Move(_redo, _undo, c => c.Redo);

    private void Move(Stack<(Action Redo, Action Undo)> from, Stack<(Action Redo, Action Undo)> to, Func<(Action Redo, Action Undo), Action> step)
    {
        // Nothing to undo or redo is not an error: the shortcut can come at any time.
        if (from.Count == 0) return;
        var change = from.Pop();
        step(change)();
        to.Push(change);
        _changed();
    }
}
