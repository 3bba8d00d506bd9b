// Stand-in for ACadSharp (not served here): the extended data (XDATA, groups 1001-1071) the project reads, written from those calls.
namespace ACadSharp.XData;

/// <summary>The extended data of one object, by registered application name, in file order.</summary>
public sealed class ExtendedDataDictionary
{
    private readonly List<KeyValuePair<string, ExtendedData>> byName = new();

    public IEnumerable<KeyValuePair<string, ExtendedData>> GetExtendedDataByName() => byName;

    internal ExtendedData Add(string application)
    {
        var data = new ExtendedData();
        byName.Add(new(application, data));
        return data;
    }
}

public sealed class ExtendedData
{
    public List<ExtendedDataRecord> Records { get; } = new();
}

/// <summary>
/// One XDATA value: a string (1000, 1003, the braces of 1002, the hexadecimal handle of 1005),
/// a byte[] (1004), an XYZ (1010-1013), a double (1040-1042), a short (1070) or an int (1071).
/// </summary>
public sealed class ExtendedDataRecord
{
    internal ExtendedDataRecord(object rawValue) => RawValue = rawValue;
    public object RawValue { get; }
}
