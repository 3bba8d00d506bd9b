using System.Text;

namespace Workbench.Piping.Reading;

/// <summary>
/// Repairs text that an environment decoded with the wrong encoding.
///
/// <para>A value written as UTF-8 but read as Latin-1 comes back with each
/// non-ASCII character spread over two or more characters. Reading those
/// characters back down to their bytes and decoding them as UTF-8 undoes it.</para>
/// </summary>
public static class TextRepair
{
    private static readonly Encoding Latin1 = Encoding.Latin1;
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// <paramref name="text"/> with its characters read back down to the bytes they
    /// came from and decoded as UTF-8, or <paramref name="text"/> itself when that
    /// cannot be undone.
    ///
    /// <para>Everything else is returned untouched: the pure-ASCII majority — where
    /// nothing was ever wrong, so nothing must change — and text whose bytes are not
    /// valid UTF-8, which was most likely right already.</para>
    /// </summary>
    public static string? FixUtf8(string? text)
    {
        // Null and empty come back as they were, so a null name stays null.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var ascii = true;
        foreach (var c in text)
        {
            // A character above the byte range was not mis-decoded Latin-1; it is
            // text the environment read whole, and there is nothing below it to undo.
            if (c > 0xFF)
            {
                return text;
            }

            if (c > 0x7F)
            {
                ascii = false;
            }
        }

        if (ascii)
        {
            return text;
        }

        try
        {
            // The strict decoder throws on invalid UTF-8 instead of inserting replacement
            // characters, which is what lets failure fall back to the original. Example: "Ã©" is
            // bytes C3 A9, which decode to "é".
            return StrictUtf8.GetString(Latin1.GetBytes(text));
        }
        catch (DecoderFallbackException)
        {
            return text;
        }
    }
}
