using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;

namespace Workbench.Piping.Reading;

/// <summary>
/// The raw property sets of every object, read straight from the file.
///
/// <para>This reader hands the model's properties over complete, and its consumers
/// say what they mean, each reading what it needs and ignoring the rest.</para>
/// </summary>
public static class IfcPipeReader
{
    public static IReadOnlyList<PropertyBag> Read(string path)
    {
        // Read once, then close.
        using var store = IfcStore.Open(path, null, 4096);
        return Read(store);
    }

    /// <summary>
    /// The same read, off a stream. The extension travels with the stream because
    /// the store tells the file's format from it.
    /// </summary>
    public static IReadOnlyList<PropertyBag> Read(Stream stream, string extension)
    {
        // A unique name under the temp folder keeps concurrent reads apart; FileMode.CreateNew
        // fails rather than overwrite an existing file.
        var probe = Path.Combine(Path.GetTempPath(), "workbench-" + Guid.NewGuid().ToString("N")
                                                     + (extension.Length > 0 ? extension : ".ifc"));
        try
        {
            // The file is closed before the store opens it, so the store never sees a partly
            // written file held open for writing.
            using (var file = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.SequentialScan))
            {
                stream.CopyTo(file);
            }

            return Read(probe);
        }
        finally
        {
            // Best effort only: a temp file that cannot be deleted outlives the read
            // rather than failing it.
            try
            {
                File.Delete(probe);
            }
            catch (IOException)
            {
            }
        }
    }

    public static IReadOnlyList<PropertyBag> Read(IfcStore store)
    {
        var model = store.Instances;
        var bags = new List<PropertyBag>();

        // An object with no named single-value property gets no bag, so the result covers only
        // objects that had something to say.
        foreach (var entity in model.OfType<IIfcObject>())
        {
            PropertyBag? bag = null;
            foreach (var def in entity.IsDefinedBy)
            {
                // Only property sets are read; quantity sets and other definitions are skipped.
                if (def.RelatingPropertyDefinition is not IIfcPropertySet set)
                {
                    continue;
                }

                foreach (var prop in set.HasProperties)
                {
                    if (prop is not IIfcPropertySingleValue single)
                    {
                        continue;
                    }

                    var name = single.Name.ToString() ?? "";
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    // The bag is made lazily, on the first usable property.
                    bag ??= new PropertyBag(entity.EntityLabel, entity.GlobalId.ToString(), TextRepair.FixUtf8(entity.Name?.ToString()));
                    // Names and values are repaired before insertion, so first-wins deduplication
                    // compares the repaired names.
                    bag.Add(TextRepair.FixUtf8(name)!, TextRepair.FixUtf8(single.NominalValue?.Value?.ToString()) ?? "");
                }
            }

            if (bag is not null)
            {
                bags.Add(bag);
            }
        }

        return bags;
    }
}
