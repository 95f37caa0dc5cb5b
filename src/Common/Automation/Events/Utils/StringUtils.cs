using System;

namespace torneTec.Common.Automation.Events.Utils
{
  /// <summary>
  /// utiles for splitting strings
  /// </summary>
  internal class StringUtils
  {
    static private readonly char[] WhiteSpace = new char[] { '\r', '\n', ' ', '\t' };
    static internal readonly string WindowsEolMarker = "\r\n";

    static internal string GetEndOfLineMarker(string text)
    {
      string eol = StringUtils.WindowsEolMarker; // default

      int index = text.IndexOf('\n');
      if (0 <= index)
      {
        index--;
        // Only the first line break is checked: "\r\n" gives the Windows marker and a lone "\n"
        // gives "\n".
        if ((0 <= index) && ('\r' == text[index]))
        {
          eol = StringUtils.WindowsEolMarker;
        }
        else
        {
          eol = "\n";
        }
      }
      else if (0 <= text.IndexOf('\r'))
      {
        // A lone "\r" gives "\r"; text with no line break at all keeps the Windows default.
        eol = "\r";
      }

      return eol;
    }

    static internal bool IsWhiteSpace(string text)
    {
      // True also for an empty string; the text must not be null.
      return 0 == text.TrimStart(WhiteSpace).Length;
    }
  }
}
