using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Workbench.Piping.Reading;

/// <summary>
/// An extent of a model's points, read from the text of the file rather than off
/// the loaded geometry.
///
/// <para>Loading every part's geometry and taking a vertex view over it is costly
/// on a large plant file. The same answer is read from what the document says,
/// which allocates nothing but the text.</para>
/// </summary>
public static class FrameScanner
{
    /// <summary>
    /// The extent of the file's cartesian points; see <see cref="ExtentOfText"/>.
    /// Unscoped, so over a file of several frames it is the extent of all of them.
    /// </summary>
    public static (double Min, double Max)? Extent(string path)
    {
        using var stream = File.OpenRead(path);
        return Extent(stream, Path.GetExtension(path));
    }

    public static (double Min, double Max)? Extent(Stream stream, string extension)
    {
        string text;
        // Only the zip extensions are unpacked; any other extension is read as plain text.
        if (extension.Equals(".ifczip", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            // Prefers the first .ifc entry and falls back to the first entry of any kind.
            var entry = zip.Entries.FirstOrDefault(
                        e => e.FullName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                    ?? zip.Entries.FirstOrDefault();
            if (entry is null)
            {
                return null;
            }

            // Latin-1 maps each byte to one character without failing, and the point syntax being
            // matched is plain ASCII.
            using var reader = new StreamReader(entry.Open(), Encoding.Latin1);
            text = reader.ReadToEnd();
        }
        else
        {
            using var reader = new StreamReader(stream, Encoding.Latin1, detectEncodingFromByteOrderMarks: false, 81920, leaveOpen: true);
            text = reader.ReadToEnd();
        }
        return ExtentOfText(text);
    }

    /// <summary>
    /// The extent of the first coordinate of every <c>IFCCARTESIANPOINT</c> in a
    /// file's text, or <see langword="null"/> when there is none.
    /// </summary>
    public static (double Min, double Max)? ExtentOfText(string ifcText)
    {
        // Starting at the extremes lets the first parsed value set both ends; if none parses, min
        // stays above max.
        var min = double.MaxValue;
        var max = double.MinValue;

        foreach (Match m in Point.Matches(ifcText))
        {
            // The pattern also matches strings like "1.2.3" or "E"; those fail to parse and are
            // skipped rather than ending the scan.
            if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
            {
                continue;
            }

            if (v < min)
            {
                min = v;
            }

            if (v > max)
            {
                max = v;
            }
        }

        // Only true when no coordinate parsed at all.
        if (min > max)
        {
            return null;
        }

        return (min, max);
    }

    // `#3 = IFCCARTESIANPOINT((-57.02, -11.50, 0.0));` — only the first coordinate
    // is captured.
    private static readonly Regex Point = new(
        @"IFCCARTESIANPOINT\(\(\s*([-+0-9.Ee]+)\s*,",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
