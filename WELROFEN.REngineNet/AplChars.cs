/*
 * Replaces APL glyphs in a string, one character at a time, with the character that a fixed
 * code-page byte decodes to. The decoding uses a single encoding chosen once, when the class is
 * first used. GetAnsiEncoding resolves that encoding during type initialization, and
 * ConvertAPLChars reads it for every mapped character, so every conversion in the process shares
 * one code page. Characters with no mapping pass through untouched. After the loop every line feed
 * is removed from the result.
 */
using System.Runtime.InteropServices;

namespace WELROFEN.REngineNet;

/// <summary>
/// Extension helpers for converting Unicode APL characters to their
/// single-byte code-page equivalents.
/// </summary>
/// <remarks>
/// Each mapped character is decoded from its code-page byte with the
/// thread's ANSI encoding, falling back to Windows-1252 or Latin-1.
/// </remarks>
[ComVisible(false)]
public static class AplChars
{
    /// <summary>
    /// Resolved once at type initialization, so a later change of system or thread culture does not
    /// alter it, and every call to ConvertAPLChars decodes through this one instance.
    /// </summary>
    private static readonly System.Text.Encoding ansiEncoding = GetAnsiEncoding();

    /// <summary>
    /// Returns the thread's current ANSI code page encoding, defaulting to
    /// Windows-1252 if it is not a single-byte encoding.
    /// </summary>
    private static System.Text.Encoding GetAnsiEncoding()
    {
        // Any failure in registration or lookup lands in the catch below and yields Latin-1, so
        // the static initializer itself never throws.
        try
        {
            // Legacy code-page encodings must be registered before GetEncoding(0).
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            var enc = System.Text.Encoding.GetEncoding(0);
            // The single-byte check matters because each mapping decodes exactly one byte. A
            // multi-byte default such as UTF-8 would decode a lone byte above 0x7F as a
            // replacement character, so Windows-1252 is used instead.
            return enc != null && enc.IsSingleByte ? enc : System.Text.Encoding.GetEncoding(1252);
        }
        catch (System.Exception)
        {
            // Latin-1 maps each byte from 0x00 to 0xFF to the code point of the same value, so the
            // conversion still gives one character per byte.
            return System.Text.Encoding.Latin1;
        }
    }

    /// <summary>
    /// Converts APL characters in the string to their code-page equivalents
    /// and strips newlines.
    /// </summary>
    /// <param name="str">The source string.</param>
    /// <returns>The converted string with newlines removed.</returns>
    public static string ConvertAPLChars(this string str)
    {
        // Collects one output character per input character, mapped or not, so before line feeds
        // are stripped the result has the same length as str. A null str throws
        // NullReferenceException at str.Length below.
        var converted = new List<char>();
        for (var i = 0; i < str.Length; i++)
        {
            var ch = str[i];

            // Each case compares a single UTF-16 code unit against a value below 10000. A
            // character that matches no case keeps its original value.
            switch ((int)ch)
            {
                // Each mapped case decodes one byte with the shared encoding. One byte through a
                // single-byte encoding yields a one-character string, which Convert.ToChar(string)
                // needs, since it throws for any other length. Example: "a¯b" keeps 'a' and 'b'
                // and replaces the macron (code 175) with whatever byte 0xFD decodes to.
                case 175:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xFD]));  // ¯
                    break;
                case 8804:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xF3]));  // ≤
                    break;
                case 8805:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xF2]));  // ≥
                    break;
                case 8800:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x86]));  // ≠
                    break;
                case 8744:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xFA]));  // ∨
                    break;
                // The byte is the caret's own ASCII code, so on an ASCII-compatible code page such
                // as Windows-1252 or Latin-1 the character round-trips unchanged.
                case 94:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x5E]));  // ^
                    break;
                case 215:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x92]));  // ×
                    break;
                case 247:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xF6]));  // ÷
                    break;
                case 9066:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x9E]));  // ⍪
                    break;
                case 8801:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xF0]));  // ≡
                    break;
                case 9067:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x13]));  // ⍫
                    break;
                case 9042:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x1F]));  // ⍒
                    break;
                case 9035:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x1E]));  // ⍋
                    break;
                case 9021:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xE8]));  // ⌽
                    break;
                case 9033:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xED]));  // ⍉
                    break;
                case 8854:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xE9]));  // ⊖
                    break;
                case 9055:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x0F]));  // ⍟
                    break;
                case 9073:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xE5]));  // ⍱
                    break;
                case 9074:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xEA]));  // ⍲
                    break;
                case 9017:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x98]));  // ⌹
                    break;
                case 8900:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x04]));  // ⋄
                    break;
                case 9077:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x17]));  // ⍵
                    break;
                case 8714:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xEE]));  // ∊
                    break;
                case 9076:
                    ch = Convert.ToChar(ansiEncoding.GetString([0xFB]));  // ⍴
                    break;
                // Like the caret, the tilde is re-decoded from its own ASCII byte.
                case 126:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x7E]));  // ~
                    break;
                case 8593:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x18]));  // ↑
                    break;
                case 8595:
                    ch = Convert.ToChar(ansiEncoding.GetString([0x19]));  // ↓
                    break;
                case 9075:              // ⍳
                    ch = Convert.ToChar(ansiEncoding.GetString([0xE2]));
                    break;
                case 9675:              // ○
                    ch = Convert.ToChar(ansiEncoding.GetString([0xF9]));
                    break;
                case 8592:              // ←
                    ch = Convert.ToChar(ansiEncoding.GetString([0x06]));
                    break;
                case 8594:              // →
                    ch = Convert.ToChar(ansiEncoding.GetString([0x1A]));
                    break;
                case 8802:              // ≢
                    ch = Convert.ToChar(ansiEncoding.GetString([0x7F]));
                    break;
                // The euro sign, and the letter ò at 242 further down, are remapped too, so
                // ordinary text containing them is altered as well as APL symbols.
                case 8364:              // €
                    ch = Convert.ToChar(ansiEncoding.GetString([0x02]));
                    break;
                case 9079:              // ⍷
                    ch = Convert.ToChar(ansiEncoding.GetString([0x03]));
                    break;
                case 9064:              // ⍨
                    ch = Convert.ToChar(ansiEncoding.GetString([0x9F]));
                    break;
                case 242:               // ò
                    ch = Convert.ToChar(ansiEncoding.GetString([0x15]));
                    break;
                case 9054:              // ⍞
                    ch = Convert.ToChar(ansiEncoding.GetString([0x97]));
                    break;
                case 9068:              // ⍬
                    ch = Convert.ToChar(ansiEncoding.GetString([0x16]));
                    break;
                case 9082:              // ⍺
                    ch = Convert.ToChar(ansiEncoding.GetString([0xE0]));
                    break;
                case 8968:              // ⌈
                    ch = Convert.ToChar(ansiEncoding.GetString([0x8D]));
                    break;
                case 8970:              // ⌊
                    ch = Convert.ToChar(ansiEncoding.GetString([0x8F]));
                    break;
                case 8711:              // ∇
                    ch = Convert.ToChar(ansiEncoding.GetString([0xEC]));
                    break;
                case 8710:              // ∆
                    ch = Convert.ToChar(ansiEncoding.GetString([0x91]));
                    break;
                case 8728:              // ∘
                    ch = Convert.ToChar(ansiEncoding.GetString([0xF8]));
                    break;
                case 9109:              // ⎕
                    ch = Convert.ToChar(ansiEncoding.GetString([0x95]));
                    break;
                case 9038:              // ⍎
                    ch = Convert.ToChar(ansiEncoding.GetString([0xF5]));
                    break;
                case 9045:              // ⍕
                    ch = Convert.ToChar(ansiEncoding.GetString([0xF4]));
                    break;
                case 8866:              // ⊢
                    ch = Convert.ToChar(ansiEncoding.GetString([0x1D]));
                    break;
                case 9049:              // ⍙
                    ch = Convert.ToChar(ansiEncoding.GetString([0xF1]));
                    break;
                case 9015:              // ⌷
                    ch = Convert.ToChar(ansiEncoding.GetString([0xA9]));
                    break;
                case 8867:              // ⊣
                    ch = Convert.ToChar(ansiEncoding.GetString([0x1C]));
                    break;
                case 8834:              // ⊂
                    ch = Convert.ToChar(ansiEncoding.GetString([0x0B]));
                    break;
                case 8835:              // ⊃
                    ch = Convert.ToChar(ansiEncoding.GetString([0x0E]));
                    break;
                case 8745:              // ∩
                    ch = Convert.ToChar(ansiEncoding.GetString([0xEF]));
                    break;
                case 8746:              // ∪
                    ch = Convert.ToChar(ansiEncoding.GetString([0xFC]));
                    break;
                case 8869:              // ⊥
                    ch = Convert.ToChar(ansiEncoding.GetString([0xE6]));
                    break;
                case 8868:              // ⊤
                    ch = Convert.ToChar(ansiEncoding.GetString([0xE7]));
                    break;
                case 8739:              // ∣
                    ch = Convert.ToChar(ansiEncoding.GetString([0xFE]));
                    break;
                case 9053:              // ⍝
                    ch = Convert.ToChar(ansiEncoding.GetString([0xA6]));
                    break;
                case 9024:              // ⍀
                    ch = Convert.ToChar(ansiEncoding.GetString([0xA7]));
                    break;
                case 9023:              // ⌿
                    ch = Convert.ToChar(ansiEncoding.GetString([0xEB]));
                    break;
            }
            // Appended whether or not a case matched, so unmapped characters, carriage returns
            // included, are copied as they are.
            converted.Add(ch);
        }
        // Only line feeds are removed, so a CRLF pair keeps its carriage return. Example:
        // "x←1\r\ny" becomes "x", the mapped arrow, "1", "\r", "y", which is five characters.
        return new string(converted.ToArray()).Replace("\n", "");
    }
}
