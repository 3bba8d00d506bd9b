namespace Workbench.Piping.Pcf;

/// <summary>
/// One record of a PCF document — a component (PIPE, ELBOW, FLANGE…), the
/// pipeline-reference block, or the structural header. Lines are kept as
/// read, including records this library has no model of, so a round trip
/// never loses data.
/// </summary>
public sealed class PcfRecord
{
    public PcfRecord(PcfLine head) => Head = head;

    /// <summary>The keyword line — the only mandatory line of a record.</summary>
    public PcfLine Head { get; }

    /// <summary>The body lines, in file order.</summary>
    public List<PcfLine> Lines { get; } = [];

    public string Keyword => Head.Keyword;
    public string Value => Head.Value.Trim();

    /// <summary>The first body line with this keyword, trimmed, or null.</summary>
    public string? Get(string keyword)
    {
        // Blank lines have an empty Keyword, so asking for "" can match one; the pattern below
        // then returns null for it.
        var line = Lines.FirstOrDefault(l => l.Keyword == keyword);
        return line is { Keyword.Length: > 0 } l ? l.Value.Trim() : null;
    }

    /// <summary>Every body line with this keyword — PCF repeats some, such as DESCRIPTION.</summary>
    public IEnumerable<string> GetAll(string keyword)
        => Lines.Where(l => l.Keyword == keyword).Select(l => l.Value.Trim());

    /// <summary>The 1-based connection points of a PIPE or branch component.</summary>
    public IEnumerable<PcfPoint> EndPoints
        => Lines.Where(l => l.Keyword == "END-POINT").Select(l => PcfPoint.Parse(l.Value));

    /// <summary>The bend arc midpoint of an ELBOW or BEND, when present.</summary>
    public PcfPoint? CentrePoint => First("CENTRE-POINT");

    /// <summary>The branch port of a TEE, FLANGED-TEE or OLET, when present.</summary>
    public PcfPoint? BranchPoint => First("BRANCH1-POINT");

    /// <summary>
    /// Only the first matching line is parsed; later duplicates are ignored, and null means no such
    /// line.
    /// </summary>
    private PcfPoint? First(string keyword)
        => Lines.Where(l => l.Keyword == keyword).Select(l => (PcfPoint?)PcfPoint.Parse(l.Value)).FirstOrDefault();

    /// <summary>Every line of the record, head first — the inverse of <see cref="PcfDocument.Parse(string)"/>.</summary>
    public IEnumerable<string> AllLines()
    {
        // Head comes before the body so that joining these lines reproduces the record as it was
        // parsed.
        yield return Head.Text;
        foreach (var line in Lines) yield return line.Text;
    }

    /// <summary>
    /// Display only; it trims the value and drops the original spacing, so use AllLines for output.
    /// </summary>
    public override string ToString() => Keyword + (Value.Length > 0 ? " " + Value : "");
}
