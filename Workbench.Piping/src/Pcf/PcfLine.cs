namespace Workbench.Piping.Pcf;

/// <summary>
/// A single line of a PCF document, decomposed so the original text can be
/// reproduced exactly. A PCF line is
/// <c>[indent][keyword] [value...]</c> where the indent and the single blank
/// that separates keyword from value are structural, and everything after
/// them belongs to the value verbatim.
/// </summary>
public readonly record struct PcfLine(string Indent, string Keyword, string Gap, string Value)
{
    /// <summary>Parses one line, preserving every character of it.</summary>
    public static PcfLine Parse(string line)
    {
        // Indent runs over leading whitespace; a line of only whitespace keeps all of it as Indent
        // so Text still rebuilds it exactly.
        var i = 0;
        while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
        if (i == line.Length) return new PcfLine(line, "", "", "");

        // Keyword is the first non-whitespace run; Gap takes every blank after it, so "  PIPE   X"
        // gives Gap "   " and Value "X".
        var k = i;
        while (k < line.Length && !char.IsWhiteSpace(line[k])) k++;

        var g = k;
        while (g < line.Length && char.IsWhiteSpace(line[g])) g++;

        // The four slices are contiguous and cover the whole line, which is what makes Text equal
        // the input.
        return new PcfLine(line[..i], line[i..k], line[k..g], line[g..]);
    }

    /// <summary>The line exactly as it appeared in the file.</summary>
    public string Text => Indent + Keyword + Gap + Value;

    /// <summary>True for a blank line, which PCF allows between records.</summary>
    public bool IsBlank => Keyword.Length == 0;

    public override string ToString() => Text;
}
