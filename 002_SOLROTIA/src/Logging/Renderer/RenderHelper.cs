using System;

namespace SOLROTIA.Logging.Renderer
{
  /// <summary>
  /// Collection of helper functions for rendering.
  /// </summary>
  public static class RenderHelper
  {
    /// <summary>
    /// Method to encode entered string
    /// </summary>
    /// <param name="anyValue">String to encode.</param>
    /// <returns>encoded string</returns>
    public static string EncodeString(string anyValue)
    {
      // Null throws, while an empty string passes through. For example, "a\r\nb\tc" becomes
      // "a|LF||CR|b|TAB|c".
      if (anyValue == null)
      {
        throw new ArgumentNullException("anyValue");
      }

      string encodedText = anyValue.Replace("\r", "|LF|");
      encodedText = encodedText.Replace("\n", "|CR|");
      encodedText = encodedText.Replace("\t", "|TAB|");

      return encodedText;
    }

    /// <summary>
    /// Method to decode entered string
    /// </summary>
    /// <param name="anyValue">String to decode.</param>
    /// <returns>decoded string</returns>
    public static string DecodeString(string anyValue)
    {
      if (anyValue == null)
      {
        throw new ArgumentNullException("anyValue");
      }

      // Reverses EncodeString marker by marker, so "a|LF||CR|b" becomes "a\r\nb" again.
      string decodedText = anyValue.Replace("|LF|", "\r");
      decodedText = decodedText.Replace("|CR|", "\n");
      decodedText = decodedText.Replace("|TAB|", "\t");

      return decodedText;
    }
  }
}
