// Stand-in for the Xbim STEP writer (not served here): writes a store as an IFC2X3 STEP (ISO 10303-21) file.
using System.Collections;
using System.Globalization;
using System.Text;
using Xbim.Common;
using Xbim.Ifc2x3.MeasureResource;

namespace Xbim.Ifc;

/// <summary>
/// Writes a store as a STEP file: a fixed header filled from the credentials, then one line per
/// entity, each attribute turned into its STEP form by type, with references written as the label
/// of the entity they point to.
/// </summary>
internal static class StepWriter
{
    private const string Base64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>Header, then one line per entity: <c>#n=IFCNAME(attr,...);</c>.</summary>
    public static void Write(TextWriter w, IEnumerable<IPersistEntity> entities, string fileName, XbimEditorCredentials c)
    {
        static string Join(params string?[] parts) => string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));
        w.Write("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');\n");
        w.Write($"FILE_NAME({Str(fileName)},'{DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)}'," +
                $"({Str(Join(c.EditorsGivenName, c.EditorsFamilyName))}),({Str(Join(c.EditorsOrganisationName))})," +
                $"{Str(Join(c.ApplicationIdentifier))},{Str(Join(c.ApplicationFullName, c.ApplicationVersion))},'');\n");
        // The schema written is always IFC2X3, whatever schema the store was created with; Xbim
        // writes the schema of the model.
        w.Write("FILE_SCHEMA(('IFC2X3'));\nENDSEC;\nDATA;\n");
        var line = new StringBuilder();
        var attributes = new List<object?>();
        foreach (var e in entities.OfType<PersistEntity>())
        {
            attributes.Clear();
            e.Attributes(attributes);
            line.Clear().Append('#').Append(e.EntityLabel).Append('=').Append(e.StepName);
            Value(line, attributes);
            w.Write(line.Append(";\n"));
        }
        w.Write("ENDSEC;\nEND-ISO-10303-21;\n");
    }

    private static void Value(StringBuilder sb, object? v)
    {
        switch (v)
        {
            case null: sb.Append('$'); break;
            case StepToken t: sb.Append(t.Text); break;
            case string s: sb.Append(Str(s)); break;
            case bool b: sb.Append(b ? ".T." : ".F."); break;
            case Enum e: sb.Append('.').Append(e).Append('.'); break;
            case double d: sb.Append(Real(d)); break;
            case int or long: sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); break;
            case IPersistEntity p: sb.Append('#').Append(p.EntityLabel); break;
            case IfcValue typed:
                sb.Append(typed.GetType().Name.ToUpperInvariant()).Append('(');
                Value(sb, typed.Value);
                sb.Append(')');
                break;
            case IEnumerable list:
                sb.Append('(');
                var first = true;
                foreach (var item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Value(sb, item);
                }
                sb.Append(')');
                break;
            default: throw new NotSupportedException($"No STEP form for {v.GetType().Name}.");
        }
    }

    /// <summary>A real always with its decimal point (1. and 1.E-05, never 1 or 1E-05).</summary>
    private static string Real(double d)
    {
        var s = d.ToString("R", CultureInfo.InvariantCulture);
        if (s.Contains('.')) return s;
        var e = s.IndexOf('E');
        return e < 0 ? s + "." : s.Insert(e, ".");
    }

    /// <summary>A quoted string: ' doubled, \ doubled, characters outside printable ASCII as \X2\ (or \X4\ beyond the BMP) runs closed by \X0\.</summary>
    private static string Str(string s)
    {
        var sb = new StringBuilder("'");
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c is >= ' ' and <= '~')
            {
                sb.Append(c == '\'' ? "''" : c == '\\' ? @"\\" : c.ToString());
                continue;
            }

            var end = i;
            while (end < s.Length && s[end] is < ' ' or > '~') end++;
            var run = s.Substring(i, end - i);
            if (run.Any(char.IsSurrogate))
            {
                sb.Append(@"\X4\");
                for (var k = 0; k < run.Length; k += char.IsSurrogatePair(run, k) ? 2 : 1)
                    sb.Append(char.ConvertToUtf32(run, k).ToString("X8"));
            }
            else
            {
                sb.Append(@"\X2\");
                foreach (var u in run) sb.Append(((int)u).ToString("X4"));
            }
            sb.Append(@"\X0\");
            i = end - 1;
        }
        return sb.Append('\'').ToString();
    }

    /// <summary>A new GUID in the IFC 22-character form: its 128 bits, most significant first, six to a character (the first takes two).</summary>
    public static string NewGlobalId()
    {
        var hex = Guid.NewGuid().ToString("N");
        ulong hi = Convert.ToUInt64(hex.Substring(0, 16), 16), lo = Convert.ToUInt64(hex.Substring(16), 16);
        var id = new char[22];
        for (var k = 0; k < 22; k++)
        {
            var v = 0;
            for (var bit = 6 * k - 4; bit < 6 * k + 2; bit++)
                v = v << 1 | (bit < 0 ? 0 : (int)((bit < 64 ? hi >> (63 - bit) : lo >> (127 - bit)) & 1));
            id[k] = Base64[v];
        }
        return new string(id);
    }
}
