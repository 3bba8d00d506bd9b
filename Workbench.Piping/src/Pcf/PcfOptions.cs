using System.Text;
using Workbench.Piping.Model;

namespace Workbench.Piping.Pcf;

/// <summary>Which product the PCF must satisfy.</summary>
public enum PcfStyle
{
    /// <summary>
    /// Isogen needs TYPE, ATTRIBUTE0 (the message square, for <see cref="WeldPoint.Field"/> welds)
    /// and the WELD line itself — a weld bead has no source in the input.
    /// </summary>
    Isogen,

    /// <summary>
    /// Spoolify builds its own weld records and actively rejects a plain weld
    /// component: "Did not find 'Fillet Weld' or 'Butt Weld' for INT(0)". The
    /// combination that renders in a Spoolify spool drawing is NOTE alone — no
    /// <c>TYPE</c>, no <c>ATTRIBUTE0</c>, no bead. PipeData walks the same
    /// component list and is likewise built from Plant 3D data.
    /// </summary>
    Spoolify
}

/// <summary>
/// How to render the two parts of the format that are not geometry or stock
/// data — which the input genuinely does not carry.
/// </summary>
public sealed class PcfOptions
{
    /// <summary>
    /// Both are replaceable per export so a project can override the header text and the SKEY
    /// mapping.
    /// </summary>
    public PcfHeader Header { get; init; } = new();
    public SkeyTable Skeys { get; init; } = new();

    /// <summary>
    /// PCF has no way to draw a welded joint: <c>SKEY</c> names a fitting type,
    /// never the weld cap, and nothing else in the format has a bead. Isogen
    /// draws a weld symbol only from a zero-length <c>WELD</c> component, which
    /// is why a hardware takeoff PCF carries no welds at all.
    /// </summary>
    public bool WriteWelds { get; init; } = true;

    public PcfStyle Style { get; init; } = PcfStyle.Isogen;
    /// <summary>
    /// Writers branch on this one flag, so any further style must be accounted for wherever it is
    /// read.
    /// </summary>
    internal bool Isogen => Style == PcfStyle.Isogen;

    /// <summary>
    /// True for the production spool format, and for a document to be
    /// re-rendered later (roundtrip verification, renumbering). The GA /
    /// makeup export passes false.
    /// </summary>
    public bool WriteSpoolConnections { get; init; } = true;

    /// <summary>
    /// PCF is written in windows-1252; it has no UTF-8 convention and
    /// readers assume 8-bit single-byte.
    /// </summary>
    public Encoding Encoding { get; init; } = Encoding.GetEncoding(1252);

    /// <summary>The Isogen defaults.</summary>
    public static PcfOptions ForIsogen(PcfHeader? header = null) => new() { Style = PcfStyle.Isogen, Header = header ?? new() };

    /// <summary>
    /// The Spoolify defaults. Spoolify rejects a FILES-FLAGS section outright
    /// (the spec order becomes unknown and every component is mis-read), so
    /// the header block carries the structural lines only.
    /// </summary>
    public static PcfOptions ForSpoolify(PcfHeader? header = null) => new()
    {
        Style = PcfStyle.Spoolify,
        Header = header ?? new PcfHeader { PipingSpec = "1HC01" }
    };
}

/// <summary>The structural header block of a PCF file.</summary>
public sealed class PcfHeader
{
    public string IsogenFiles { get; init; } = "ISOCONFIG.FLS";
    public string Project { get; init; } = "";
    public string Client { get; init; } = "";
    public string Owner { get; init; } = "";
    public string ProjectNumber { get; init; } = "";
    public string YardNumber { get; init; } = "";
    public string Date { get; init; } = "";
    public string Revision { get; init; } = "";
    public string PipingSpec { get; init; } = "";
    public string ProjectIdentifier { get; init; } = "";
    public string Area { get; init; } = "";
}

/// <summary>
/// Maps a fitting's <see cref="PipeKind"/> and connection type to a
/// <c>SKEY</c>. Because every fitting's connections are explicit in the part,
/// the SKEY is informational rather than placement-bearing; Isogen welds from
/// its own WELD record.
/// </summary>
public sealed class SkeyTable
{
    /// <summary>Fitting-family prefix by kind.</summary>
    public IDictionary<PipeKind, string> Prefix { get; } = new Dictionary<PipeKind, string>
    {
        { PipeKind.Elbow, "EL" },
        { PipeKind.BentPipe, "BE" },
        { PipeKind.Tee, "TE" },
        { PipeKind.Reducer, "RC" },
        { PipeKind.Coupling, "CO" },
        { PipeKind.Sleeve, "CO" },
        { PipeKind.Union, "UN" },
        { PipeKind.Valve, "VV" },
        { PipeKind.Equipment, "CA" },
    };

    /// <summary>Flange-type matching by stock-name keyword, checked in order.</summary>
    public IList<(string Keyword, string Skey)> Flanges { get; } =
    [
        ("BLIND", "FLBL"),
        ("WELD NECK", "FLWN"), ("WELDNECK", "FLWN"),
        ("SLIP-ON", "FLSO"), ("SLIP ON", "FLSO"),
        ("SOCKET", "FLSW"),
        ("SCREWED", "FLSC"), ("THREADED", "FLSC"),
    ];

    /// <summary>
    /// Used when no keyword in the stock name matches.
    /// </summary>
    public string DefaultFlange { get; init; } = "FLSO";
    public string TeeStub { get; init; } = "TSSO";
    public string WorkshopWeld { get; init; } = "WW";

    /// <summary>True for a weld end — BW or SW.</summary>
    public bool IsWeld(string endCode) => endCode is "BW" or "SW";

    /// <summary>The SKEY for a fitting, resolved from its kind and stock face.</summary>
    public string For(PipeComponent part, string endCode)
    {
        if (part.Kind == PipeKind.Flange)
        {
            // Upper-cased once so matching against the upper-case keywords ignores case.
            var name = part.StockName.ToUpperInvariant();
            foreach (var (keyword, skey) in Flanges)
                if (name.Contains(keyword)) return skey;

            return DefaultFlange;
        }

        // Non-flange SKEYs are prefix plus end code, e.g. Elbow with "BW" gives "ELBW"; a kind
        // without a prefix gives an empty string, not an error.
        return Prefix.TryGetValue(part.Kind, out var p) ? p + endCode : "";
    }
}
