/*
 * Splits text into lines for on-screen messages. Each newline-separated paragraph is filled word
 * by word up to MaxChars, and words longer than MaxChars are cut into MaxChars pieces. Lines past
 * MaxLines are dropped, and " ..." is appended to the last line kept.
 */
using System.Collections.Generic;

namespace Companions
{
    /// <summary>Wraps a message to at most MaxChars per line and MaxLines lines.</summary>
    internal static class SkaldWrap
    {
        internal const int MaxChars = 50;
        internal const int MaxLines = 6;

        internal static string Wrap(string text)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            List<string> lines = new List<string>();
            foreach (string paragraph in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string part in paragraph.Split(' '))
                {
                    string word = part;
                    // Runs of spaces produce empty parts, which are skipped, so repeated spaces
                    // collapse to one.
                    if (word.Length == 0) continue;
                    // A 120-character word flushes the current line, becomes two 50-character
                    // lines, and leaves a 20-character remainder that starts the next line.
                    while (word.Length > MaxChars)
                    {
                        if (line.Length > 0)
                        {
                            lines.Add(line);
                            line = "";
                        }
                        lines.Add(word.Substring(0, MaxChars));
                        word = word.Substring(MaxChars);
                    }
                    if (line.Length == 0)
                    {
                        line = word;
                    }
                    else if (line.Length + 1 + word.Length <= MaxChars)
                    {
                        line = line + " " + word;
                    }
                    else
                    {
                        lines.Add(line);
                        line = word;
                    }
                }
                // Each paragraph adds its last line even when it is empty, so a blank line in the
                // text stays blank.
                lines.Add(line);
            }
            if (lines.Count > MaxLines)
            {
                lines.RemoveRange(MaxLines, lines.Count - MaxLines);
                // The marker is added after trimming, so the sixth line can run to 54 characters.
                lines[MaxLines - 1] += " ...";
            }
            return string.Join("\n", lines.ToArray());
        }
    }
}
