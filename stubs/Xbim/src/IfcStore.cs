// Stand-in for the Xbim model store (not served here): the members this project calls, written from those calls.
using System.IO.Compression;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.Ifc2x3.Kernel;
using Xbim.IO;

namespace Xbim.Ifc;

/// <summary>Who writes a model; it fills the owner history and the file header.</summary>
public class XbimEditorCredentials
{
    public string? ApplicationDevelopersName { get; set; }
    public string? ApplicationFullName { get; set; }
    public string? ApplicationIdentifier { get; set; }
    public string? ApplicationVersion { get; set; }
    public string? EditorsFamilyName { get; set; }
    public string? EditorsGivenName { get; set; }
    public string? EditorsOrganisationName { get; set; }
}

/// <summary>
/// A model held in memory: created empty and filled inside a transaction, then saved as an IFC2X3
/// STEP file; or opened from a STEP file (.ifc) or a zip holding one (.ifczip) for reading.
/// </summary>
public sealed class IfcStore : IDisposable
{
    private readonly XbimEditorCredentials? _credentials;
    private PersistEntity? _ownerHistory;
    private Transaction? _transaction;

    private IfcStore(XbimEditorCredentials? credentials)
    {
        _credentials = credentials;
        Instances = new EntityCollection(this);
    }

    public EntityCollection Instances { get; }

    public static IfcStore Create(XbimEditorCredentials credentials, XbimSchemaVersion schema, XbimStoreType storeType) => new(credentials);

    /// <summary>Reads a STEP file, or the first .ifc inside a zip; <paramref name="threshold"/> is not used (the store is always in memory).</summary>
    public static IfcStore Open(string path, XbimEditorCredentials? credentials, double? threshold = null)
    {
        var store = new IfcStore(credentials);
        byte[] bytes;
        using (var file = File.OpenRead(path))
        {
            var head = new byte[2];
            var zip = file.Read(head, 0, 2) == 2 && head[0] == 'P' && head[1] == 'K';
            file.Position = 0;
            if (zip)
            {
                using var archive = new ZipArchive(file, ZipArchiveMode.Read);
                var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                            ?? throw new InvalidDataException($"{path}: the zip holds no .ifc file");
                using var inner = entry.Open();
                bytes = ReadAll(inner);
            }
            else
            {
                bytes = ReadAll(file);
            }
        }

        StepReader.Read(StepReader.Decode(bytes), store.Instances);
        return store;
    }

    private static byte[] ReadAll(Stream s)
    {
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    public Transaction BeginTransaction(string name)
    {
        if (_transaction != null) throw new InvalidOperationException("A transaction is already open.");
        return _transaction = new Transaction(this);
    }

    /// <summary>The owner history every rooted entity gets, made from the credentials on first use.</summary>
    internal PersistEntity OwnerHistory
    {
        get
        {
            if (_ownerHistory != null) return _ownerHistory;
            var c = _credentials ?? new XbimEditorCredentials();
            var i = Instances;
            var person = i.Add(new StepEntity("IFCPERSON", null, c.EditorsFamilyName, c.EditorsGivenName, null, null, null, null, null));
            var organisation = i.Add(new StepEntity("IFCORGANIZATION", null, c.EditorsOrganisationName, null, null, null));
            var user = i.Add(new StepEntity("IFCPERSONANDORGANIZATION", person, organisation, null));
            var developer = i.Add(new StepEntity("IFCORGANIZATION", null, c.ApplicationDevelopersName, null, null, null));
            var application = i.Add(new StepEntity("IFCAPPLICATION", developer, c.ApplicationVersion, c.ApplicationFullName, c.ApplicationIdentifier));
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return _ownerHistory = i.Add(new StepEntity("IFCOWNERHISTORY", user, application, null, new StepToken(".ADDED."), null, null, null, created));
        }
    }

    public void SaveAs(string path, StorageType storageType)
    {
        if (_transaction != null) throw new InvalidOperationException("Commit the transaction before saving.");
        using var writer = new StreamWriter(path, false, new System.Text.UTF8Encoding(false));
        StepWriter.Write(writer, Instances.Items, Path.GetFileName(path), _credentials ?? new XbimEditorCredentials());
    }

    public void Dispose() => _transaction?.Dispose();

    internal bool InTransaction => _transaction != null;

    /// <summary>A change to the store: what was created in it is dropped again unless it is committed.</summary>
    public sealed class Transaction : IDisposable
    {
        private readonly IfcStore _store;
        private readonly int _start;

        internal Transaction(IfcStore store)
        {
            _store = store;
            _start = store.Instances.Items.Count;
        }

        public void Commit() => _store._transaction = null;

        public void Dispose()
        {
            if (_store._transaction != this) return;
            var items = _store.Instances.Items;
            items.RemoveRange(_start, items.Count - _start);
            if (_store._ownerHistory is { } history && !items.Contains(history)) _store._ownerHistory = null;
            _store._transaction = null;
        }
    }
}

/// <summary>The instances of a store.</summary>
public sealed class EntityCollection(IfcStore store)
{
    internal readonly List<IPersistEntity> Items = [];

    /// <summary>Creates an entity (with a new global id and the owner history when it is rooted), then lets <paramref name="init"/> fill it.</summary>
    public T New<T>(Action<T>? init = null) where T : PersistEntity, new()
    {
        if (!store.InTransaction) throw new InvalidOperationException("Entities are created inside a transaction.");
        var entity = Add(new T());
        if (entity is IfcRoot root)
        {
            root.GlobalId = StepWriter.NewGlobalId();
            root.OwnerHistory = store.OwnerHistory;
        }
        init?.Invoke(entity);
        return entity;
    }

    internal T Add<T>(T entity) where T : IPersistEntity
    {
        if (entity is PersistEntity p)
        {
            p.EntityLabel = Items.Count == 0 ? 1 : Items[Items.Count - 1].EntityLabel + 1;
            p.Model = store;
        }
        Items.Add(entity);
        return entity;
    }

    public IEnumerable<T> OfType<T>() => Items.OfType<T>();
}

/// <summary>An entity written from its name and attribute values, for those the store makes itself.</summary>
internal sealed class StepEntity(string name, params object?[] attributes) : PersistEntity
{
    internal override string StepName => name;
    internal override void Attributes(List<object?> a) => a.AddRange(attributes);
}
