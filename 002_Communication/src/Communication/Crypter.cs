using System;
using System.Text;

namespace Communication
{
  /// <summary>
  /// Scrambles command names on the wire: each printable ASCII character is rotated within the printable range
  /// by a key that depends on its position. Decode is the inverse of Encode; length and other characters stay.
  /// </summary>
  public static class Crypter
  {
    private const int FIRST_PRINTABLE = 0x20;
    /// <summary>
    /// 95 codes, space through '~'. DEL, control and non-ASCII characters fall outside this range
    /// and pass through unchanged.
    /// </summary>
    private const int PRINTABLE_COUNT = 0x7F - FIRST_PRINTABLE;
    private static readonly int[] __Key = { 7, 19, 3, 29, 11, 23, 5, 17 };

    public static string Encode(string text)
    {
      return Rotate(text, 1);
    }

    public static string Decode(string text)
    {
      return Rotate(text, -1);
    }

    private static string Rotate(string text, int direction)
    {
      if (text == null)
      {
        throw new ArgumentNullException("text");
      }

      var result = new StringBuilder(text.Length);
      for (int i = 0; i < text.Length; i++)
      {
        int c = text[i];
        if (c >= FIRST_PRINTABLE && c < FIRST_PRINTABLE + PRINTABLE_COUNT)
        {
          // The key cycles every eight positions. 'A' at position 0: 33 + 7 = 40, which encodes to
          // 'H'.
          int shifted = (c - FIRST_PRINTABLE + direction * __Key[i % __Key.Length]) % PRINTABLE_COUNT;
          // C# % keeps the sign of a negative sum, so decoding ' ' at position 0 gives -7, which
          // is lifted to 88.
          if (shifted < 0)
          {
            shifted += PRINTABLE_COUNT;
          }
          c = FIRST_PRINTABLE + shifted;
        }
        result.Append((char)c);
      }
      return result.ToString();
    }
  }
}
