using System.Collections.Generic;

namespace Milezo.Core;

/// <summary>
/// Reads Pascal text files: the text stops at the EOF byte (0x1A) and
/// lines end at LF or CR LF; a lone CR stays part of its line.
/// </summary>
internal static class PasTextFile
{
    /// <summary>
    /// readln subset: the first line of a text file, cut to
    /// <paramref name="limit"/> characters, "" when unreadable.
    /// </summary>
    public static string ReadFirstLine(string path, int limit)
    {
        // An I/O or access failure reads as "".
        string line;
        // FileNotFoundException derives from IOException, so a missing file also reads as "".
        try
        {
            var lines = ReadLines(path);
            line = lines.Count > 0 ? lines[0] : "";
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
        // A limit of 0 gives ""; a shorter line is returned unchanged.
        return line.Length > limit ? line[..limit] : line;
    }

    public static List<string> ReadLines(string path) => ReadLines(File.ReadAllBytes(path));

    /// <summary>The same reading of a file's bytes already in memory (a decrypted form).</summary>
    public static List<string> ReadLines(byte[] data)
    {
        var text = MilezoEncoding.Cp866.GetString(data);
        int eof = text.IndexOf('\u001A');
        // Everything from the first 0x1A onward is ignored, including later line breaks.
        if (eof >= 0) text = text[..eof];         // Turbo Pascal EOF byte
        // CR LF is merged before splitting on LF, so a lone CR stays inside its line.
        text = text.Replace("\r\n", "\n");
        var lines = new List<string>();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                lines.Add(text[start..i]);
                start = i + 1;
            }
        }
        // A file ending in LF adds no trailing empty line.
        if (start < text.Length) lines.Add(text[start..]); // unterminated tail
        return lines;
    }
}
