// Stand-in for the Xbim STEP reader (not served here): parses a STEP (ISO 10303-21) file into the objects, property sets and single values the project reads.
using System.Globalization;
using System.Text;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc;

/// <summary>
/// Parses a STEP exchange file in two passes: the parser first collects the raw parameter lists of
/// the kept instances by label, then each becomes a read-only view, and references from property
/// sets and relations are resolved against those views before all views go into the collection in
/// label order. Unlike Xbim, which reads every entity of the file, only property sets, single
/// values, property relations and the listed object kinds are kept here; complex instances and all
/// other entities are parsed and dropped, so an opened store holds nothing else.
/// </summary>
internal static class StepReader
{
    /// <summary>The IfcObject subtypes (IFC2X3 and IFC4) read as <see cref="IIfcObject"/>; IFCPROJECT is a context in IFC4, not an object.</summary>
    private static readonly HashSet<string> Objects = new(("SITE BUILDING BUILDINGSTOREY SPACE GROUP SYSTEM ZONE DISTRIBUTIONSYSTEM ACTOR PROXY "
        + "ANNOTATION GRID PORT DISTRIBUTIONPORT OPENINGELEMENT VIRTUALELEMENT ELEMENTASSEMBLY BUILDINGELEMENTPROXY BUILDINGELEMENTPART "
        + "BEAM COLUMN MEMBER PLATE SLAB WALL WALLSTANDARDCASE DOOR WINDOW STAIR STAIRFLIGHT RAILING COVERING FOOTING ROOF "
        + "DISCRETEACCESSORY FASTENER MECHANICALFASTENER FURNISHINGELEMENT TRANSPORTELEMENT DISTRIBUTIONELEMENT DISTRIBUTIONFLOWELEMENT "
        + "DISTRIBUTIONCONTROLELEMENT ENERGYCONVERSIONDEVICE FLOWCONTROLLER FLOWFITTING FLOWMOVINGDEVICE FLOWSEGMENT FLOWSTORAGEDEVICE "
        + "FLOWTERMINAL FLOWTREATMENTDEVICE PIPESEGMENT PIPEFITTING DUCTSEGMENT DUCTFITTING CABLESEGMENT CABLECARRIERSEGMENT VALVE PUMP "
        + "FAN COMPRESSOR TANK FLOWMETER FLOWINSTRUMENT SENSOR FILTER HEATEXCHANGER SANITARYTERMINAL FIRESUPPRESSIONTERMINAL")
        .Split(' ').Select(n => "IFC" + n));

    private static readonly object Derived = new();

    /// <summary>The file's text: UTF-8 (less a byte order mark) when its bytes are valid UTF-8, else each byte as one Latin-1 character.</summary>
    public static string Decode(byte[] bytes)
    {
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(28591).GetString(bytes);
        }
    }

    /// <summary>Parses every entity instance, then builds the objects, the property sets, their single values and the relations
    /// joining them by resolving the references, and adds them to <paramref name="into"/> in label order.</summary>
    public static void Read(string text, EntityCollection into)
    {
        var raw = new Parser(text).Instances(t => t is "IFCPROPERTYSET" or "IFCPROPERTYSINGLEVALUE" or "IFCRELDEFINESBYPROPERTIES" || Objects.Contains(t));
        var views = new SortedDictionary<int, Xbim.Common.IPersistEntity>();
        foreach (var (label, (type, a)) in raw)
        {
            views[label] = type switch
            {
                "IFCPROPERTYSET" => new PropertySetView(label),
                "IFCPROPERTYSINGLEVALUE" => new SingleValueView(label, Arg(a, 0) as string ?? "", Arg(a, 2) as IIfcValue),
                "IFCRELDEFINESBYPROPERTIES" => new RelView(label),
                _ => new ObjectView(label, Arg(a, 0) as string ?? "", Arg(a, 2) as string),
            };
        }

        // A reference to an entity that was not kept resolves to null, so a relation whose
        // property definition is, say, an IFCELEMENTQUANTITY gets a null
        // RelatingPropertyDefinition here, where Xbim would give the quantity set.
        object? Resolve(object? r) => r is Ref x && views.TryGetValue(x.Label, out var v) ? v : null;
        IEnumerable<object?> Refs(object? list) => (list as List<object?> ?? []).Select(Resolve);
        foreach (var view in views.Values)
        {
            var a = raw[view.EntityLabel].Args;
            if (view is PropertySetView set) set.Properties.AddRange(Refs(Arg(a, 4)).OfType<IIfcProperty>());
            if (view is not RelView rel) continue;
            rel.RelatingPropertyDefinition = Resolve(Arg(a, 5)) as IIfcPropertySetDefinitionSelect;
            foreach (var o in Refs(Arg(a, 4)).OfType<ObjectView>()) o.Defined.Add(rel);
        }

        into.Items.AddRange(views.Values);
    }

    private static object? Arg(List<object?> a, int i) => i < a.Count ? a[i] : null;

    private sealed record Ref(int Label);

    private sealed record EnumValue(string Name);

    /// <summary>A recursive-descent reader of the exchange structure: header and data entities, complex instances, and the
    /// parameter forms ($, *, strings, enumerations, reals, integers, references, lists, binaries, typed values).</summary>
    private sealed class Parser(string s)
    {
        private int _p;

        /// <summary>The simple instances whose type <paramref name="keep"/> accepts, by label; the rest are parsed and passed over.</summary>
        public Dictionary<int, (string Type, List<object?> Args)> Instances(Func<string, bool> keep)
        {
            Skip();
            if (Keyword() != "ISO-10303-21" || !Eat(';')) throw Fail("not a STEP (ISO 10303-21) file");
            var result = new Dictionary<int, (string, List<object?>)>();
            while (true)
            {
                Skip();
                if (_p >= s.Length) throw Fail("missing END-ISO-10303-21");
                if (s[_p] == '#')
                {
                    var label = ((Ref)Value()!).Label;
                    if (!Eat('=')) throw Fail("'=' expected");
                    Skip();
                    if (s[_p] == '(')
                    {
                        // complex instance (A(...)B(...)): none of the kinds kept
                        _p++;
                        while (!Eat(')')) List(Keyword());
                    }
                    else
                    {
                        var type = Keyword();
                        var args = List(type);
                        if (keep(type)) result[label] = (type, args);
                    }
                }
                else
                {
                    var keyword = Keyword();
                    if (keyword == "END-ISO-10303-21") return result;
                    Skip();
                    if (_p < s.Length && s[_p] == '(') List(keyword);
                }
                if (!Eat(';')) throw Fail("';' expected");
            }
        }

        private InvalidDataException Fail(string what) => new($"STEP: {what} at offset {_p}.");

        private void Skip()
        {
            while (_p < s.Length)
            {
                if (char.IsWhiteSpace(s[_p])) _p++;
                else if (string.CompareOrdinal(s, _p, "/*", 0, 2) == 0)
                {
                    var end = s.IndexOf("*/", _p + 2, StringComparison.Ordinal);
                    _p = end < 0 ? s.Length : end + 2;
                }
                else break;
            }
        }

        private bool Eat(char c)
        {
            Skip();
            if (_p >= s.Length || s[_p] != c) return false;
            _p++;
            return true;
        }

        private string Keyword()
        {
            Skip();
            var start = _p;
            while (_p < s.Length && (char.IsLetterOrDigit(s[_p]) || s[_p] is '_' or '-' or '!')) _p++;
            if (_p == start) throw Fail("keyword expected");
            return s.Substring(start, _p - start).ToUpperInvariant();
        }

        /// <summary>A parenthesised, comma-separated parameter list.</summary>
        private List<object?> List(string of)
        {
            if (!Eat('(')) throw Fail($"'(' expected after {of}");
            var items = new List<object?>();
            if (Eat(')')) return items;
            do items.Add(Value());
            while (Eat(','));
            if (!Eat(')')) throw Fail("')' expected");
            return items;
        }

        private object? Value()
        {
            Skip();
            if (_p >= s.Length) throw Fail("value expected");
            var c = s[_p];
            switch (c)
            {
                case '$': _p++; return null;
                case '*': _p++; return Derived;
                case '\'': return Text();
                case '(': return List("list");
                case '#':
                    var digits = ++_p;
                    while (_p < s.Length && char.IsDigit(s[_p])) _p++;
                    return new Ref(int.Parse(s.Substring(digits, _p - digits), CultureInfo.InvariantCulture));
                case '.' or '"':
                    // enumeration (.NAME.) or binary ("hex")
                    var end = s.IndexOf(c, _p + 1);
                    if (end < 0) throw Fail("unclosed value");
                    var body = s.Substring(_p + 1, end - _p - 1);
                    _p = end + 1;
                    return c == '.' ? new EnumValue(body.ToUpperInvariant()) : body;
            }

            if (char.IsDigit(c) || c is '-' or '+')
            {
                var start = _p;
                while (_p < s.Length && (char.IsDigit(s[_p]) || s[_p] is '-' or '+' or '.' or 'E' or 'e')) _p++;
                var number = s.Substring(start, _p - start);
                return number.IndexOfAny(['.', 'E', 'e']) >= 0
                    ? double.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : long.Parse(number, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            // typed value, e.g. IFCLABEL('x'): one parameter under a type name
            var type = Keyword();
            var inner = List(type);
            return new TypedValue(inner.Count == 1 ? inner[0] : inner);
        }

        /// <summary>A string: '' for ', \\ for \, \X2\..\X0\ (UTF-16) and \X4\..\X0\ (code points), \X\hh (ISO 8859-1),
        /// \S\c (c + 128); code page switches (\P?\) are passed over, as are line breaks.</summary>
        private string Text()
        {
            var sb = new StringBuilder();
            _p++;
            while (true)
            {
                if (_p >= s.Length) throw Fail("unclosed string");
                var c = s[_p++];
                if (c == '\'')
                {
                    if (_p < s.Length && s[_p] == '\'') { sb.Append('\''); _p++; continue; }
                    return sb.ToString();
                }
                if (c is '\r' or '\n') continue;
                if (c != '\\') { sb.Append(c); continue; }
                if (At(@"\")) { sb.Append('\\'); _p++; }
                else if (At(@"X2\") || At(@"X4\"))
                {
                    var width = s[_p + 1] == '2' ? 4 : 8;
                    _p += 3;
                    while (!At(@"\X0\"))
                    {
                        var code = Convert.ToInt32(s.Substring(_p, width), 16);
                        sb.Append(width == 4 ? ((char)code).ToString() : char.ConvertFromUtf32(code));
                        _p += width;
                    }
                    _p += 4;
                }
                else if (At(@"X\")) { sb.Append((char)Convert.ToInt32(s.Substring(_p + 2, 2), 16)); _p += 4; }
                else if (At(@"S\")) { sb.Append((char)(s[_p + 2] + 128)); _p += 3; }
                else if (_p + 2 < s.Length && s[_p] == 'P' && s[_p + 2] == '\\') _p += 3;
                else sb.Append('\\');
            }
        }

        private bool At(string what) => string.CompareOrdinal(s, _p, what, 0, what.Length) == 0;
    }

    /// <summary>A typed value: the text, number or truth inside it (.T. and .F. as true and false, .U. as null).</summary>
    private sealed class TypedValue(object? value) : IIfcValue
    {
        public object? Value { get; } = value is EnumValue e ? e.Name switch { "T" => true, "F" => false, "U" => null, _ => e.Name } : value;
        public override string ToString() => Value?.ToString() ?? "";
    }

    private sealed class ObjectView(int label, string globalId, string? name) : IIfcObject
    {
        public readonly List<IIfcRelDefinesByProperties> Defined = [];
        public int EntityLabel => label;
        public string GlobalId => globalId;
        public string? Name => name;
        public IEnumerable<IIfcRelDefinesByProperties> IsDefinedBy => Defined;
    }

    private sealed class RelView(int label) : IIfcRelDefinesByProperties
    {
        public int EntityLabel => label;
        public IIfcPropertySetDefinitionSelect? RelatingPropertyDefinition { get; set; }
    }

    private sealed class PropertySetView(int label) : IIfcPropertySet
    {
        public readonly List<IIfcProperty> Properties = [];
        public int EntityLabel => label;
        public IEnumerable<IIfcProperty> HasProperties => Properties;
    }

    private sealed class SingleValueView(int label, string name, IIfcValue? value) : IIfcPropertySingleValue
    {
        public int EntityLabel => label;
        public string Name => name;
        public IIfcValue? NominalValue => value;
    }
}
