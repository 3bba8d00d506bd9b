using System.Text;

namespace Workbench.Piping.Pcf;

/// <summary>
/// A PCF file. The unit is the exchange standard for piping — Isogen, Spoolify,
/// PipeData and the CAD packages all speak it — so this is the join point
/// between the CAD plugin and every downstream tool.
/// </summary>
public sealed class PcfDocument
{
    public List<PcfRecord> Records { get; } = [];

    /// <summary>The file's line ending, reused on write so untouched files stay bit-identical.</summary>
    public string Newline { get; set; } = "\r\n";

    public bool EndsWithNewline { get; set; } = true;

    /// <summary>The components — everything after the pipeline-reference block.</summary>
    public IEnumerable<PcfRecord> Components
        => Records.SkipWhile(r => r.Keyword != "PIPELINE-REFERENCE").Skip(1);

    /// <summary>The record's identity, incorporating the spool number. This is the on-site marking number.</summary>
    public string? PipelineReference
        => Records.FirstOrDefault(r => r.Keyword == "PIPELINE-REFERENCE")?.Value;

    /// <summary>Reads a PCF document. Consecutive non-blank lines form a record; a blank line stays with the record it follows.</summary>
    public static PcfDocument Parse(string text)
    {
        // Any CRLF in the text selects CRLF for the whole file, so mixed endings are written back
        // uniformly.
        var doc = new PcfDocument { Newline = text.Contains("\r\n") ? "\r\n" : "\n" };
        doc.EndsWithNewline = text.EndsWith('\n');

        // Splitting on LF then stripping CR handles both endings; a trailing newline leaves an
        // empty last element.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // That empty element is dropped here and restored by EndsWithNewline on write.
        if (doc.EndsWithNewline) lines.RemoveAt(lines.Count - 1);

        PcfRecord? current = null;
        foreach (var raw in lines)
        {
            var line = PcfLine.Parse(raw);
            if (line.IsBlank)
            {
                (current?.Lines ?? []).Add(line);
                continue;
            }

            // An unindented line opens a new record; an indented line before any record also opens
            // one, so none is dropped.
            if (line.Indent.Length == 0 || current is null)
            {
                current = new PcfRecord(line);
                doc.Records.Add(current);
            }
            else current.Lines.Add(line);
        }

        return doc;
    }

    /// <summary>Writes the document back, line for line.</summary>
    public string ToText()
    {
        var builder = new StringBuilder();
        var first = true;
        foreach (var record in Records)
        foreach (var line in record.AllLines())
        {
            // The separator goes between lines, never before the first.
            if (!first) builder.Append(Newline);
            builder.Append(line);
            first = false;
        }

        // The trailing newline is only written when there was at least one line, so an empty
        // document stays empty.
        if (EndsWithNewline && !first) builder.Append(Newline);
        return builder.ToString();
    }

    public override string ToString() => ToText();
}
