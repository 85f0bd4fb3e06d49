/*
 * Splits comment strings on char 183: a key and one-character mark at fixed places in a
 * 56-character field, and user, time and text parts found by scanning for separators.
 */
namespace Milezo.Core.Journal;

/// <summary>
/// Reads the 56 characters at the end of every comment field.
/// File  : FBPUTIL.PAS:2391-2477
/// </summary>
public static class UnikeyStamp
{
    public const int CommentLimit = 56;  // FBPUTIL.PAS:2325

    public static string SelectUniKey_(string s, out string ms)
    {
        ms = "";
        // Example: with char 183 at index 47, ms is s[48] and the key is characters 49 to 55.
        if (s.Length != CommentLimit) return "";
        if (s[47] != (char)183) return "";
        ms = s[48..49];
        return s[49..56];
    }

    public static string SelectTimeFromComment(string s)
    {
        int i = 0;
        while (i < s.Length && s[i] != (char)183) i++;
        if (i >= s.Length) return "";
        i++;
        while (i < s.Length && s[i] != (char)183) i++;
        if (i >= s.Length) return "";
        i++;
        int startTime = i;
        while (i < s.Length && s[i] != (char)183) i++;
        // The time ends at the third separator, or at the end of the string.
        return s[startTime..i];
    }

    public static string SelectUserFromComment(string s)
    {
        int i = 0;
        while (i < s.Length && s[i] != (char)183) i++;
        if (i >= s.Length) return "";
        i++;
        int startUser = i;
        while (i < s.Length && s[i] != (char)183) i++;
        return s[startUser..i];
    }

    public static string SelectCommentFromComment(string s)
    {
        if (s.Length == CommentLimit && s[47] == (char)183 && s[36] == (char)183)
        {
            for (byte i = 35; ; i--)
            {
                if (s[i] == (char)183)
                {
                    return s[..i];
                }
                // Stopping at 0 keeps the byte counter from wrapping to 255.
                if (i == 0) break;
            }
        }
        // With no separator at indexes 0 to 35, the whole field is returned.
        return s;
    }
}
