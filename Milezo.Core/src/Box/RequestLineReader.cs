namespace Milezo.Core.Box;

/// <summary>
/// Чтение строк запроса и строк тела из потока побайтно.
/// </summary>
public static class RequestLineReader
{
    public const int ReqLimit = 10000; // предел буфера строки запроса, байтов

    public const int StringLimit = 255; // предел строки; байт с этим кодом завершает строку запроса

    /// <summary>
    /// Строки запроса: байты до 10, 255 или конца потока, 13 пропускается. Сверх
    /// <see cref="ReqLimit"/> байты отбрасываются; после раскрытия '//ddd//' строка
    /// обрезается до <see cref="StringLimit"/> и освобождается от концевых пробелов.
    /// </summary>
    public static IEnumerable<byte[]> ReadLines(Stream stream)
    {
        // One buffer is reused for every line; each yielded line is a fresh copy, so callers may
        // keep them.
        var buffer = new byte[ReqLimit];
        while (true)
        {
            int count = 0;
            bool gotBytes = false;
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    break;
                }

                gotBytes = true;
                // Byte 255 ends a request line just as LF does; the terminator is consumed and not
                // stored.
                if (b == StringLimit || b == '\n')
                {
                    break;
                }

                if (b != '\r')
                {
                    // Overflow bytes are still counted but not stored, so a long line is silently
                    // cut to ReqLimit.
                    if (count < ReqLimit)
                    {
                        buffer[count] = (byte)b;
                    }

                    count++;
                }
            }

            // The loop ends only when EOF arrives with no bytes, so an empty final line after LF
            // is not produced but an empty line in the middle is.
            if (!gotBytes)
            {
                yield break;
            }

            int len = Math.Min(count, ReqLimit);
            // Expansion runs before the 255 cut, so escapes count by their decoded length.
            len = ProcessSpecialChars(buffer, len);
            len = Math.Min(len, StringLimit);
            while (len > 0 && buffer[len - 1] == 32)
            {
                len--; // обрезка концевых пробелов
            }

            var result = new byte[len];
            Array.Copy(buffer, result, len);
            yield return result;
        }
    }

    /// <summary>
    /// Body lines end only at LF; byte 255 is kept as data, and lines are cut to 255 bytes with
    /// trailing spaces kept.
    /// </summary>
    public static List<byte[]> ReadBodyLines(Stream stream)
    {
        var result = new List<byte[]>();
        var buffer = new byte[StringLimit];
        while (true)
        {
            int count = 0;
            bool gotBytes = false;
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    break;
                }

                gotBytes = true;
                if (b == '\n')
                {
                    break;
                }

                if (b != '\r')
                {
                    if (count < StringLimit)
                    {
                        buffer[count] = (byte)b;
                    }

                    count++;
                }
            }

            if (!gotBytes)
            {
                return result;
            }

            int len = Math.Min(count, StringLimit);
            var line = new byte[len];
            Array.Copy(buffer, line, len);
            result.Add(line);
        }
    }

    /// <summary>
    /// Замена последовательностей '//ddd//' (ddd не больше 255) одним байтом с этим кодом;
    /// после каждой замены поиск начинается заново. Возвращает новую длину.
    /// </summary>
    private static int ProcessSpecialChars(byte[] buffer, int len)
    {
        int i = 0;
        // A sequence needs 7 bytes, so scanning stops when fewer than 7 remain.
        while (i <= len - 7)
        {
            if (buffer[i] == '/' && buffer[i + 1] == '/' && IsDigit(buffer[i + 2]) && IsDigit(buffer[i + 3]) && IsDigit(buffer[i + 4]) && buffer[i + 5] == '/' && buffer[i + 6] == '/')
            {
                int code = (buffer[i + 2] - '0') * 100 + (buffer[i + 3] - '0') * 10 + (buffer[i + 4] - '0');
                // Codes 256..999 are left as literal text; "//065//" becomes the single byte 65.
                if (code <= StringLimit)
                {
                    buffer[i] = (byte)code;
                    // Closes the 6-byte gap. The rescan from 0 lets a produced '/' join with
                    // neighbouring bytes into a new sequence.
                    Array.Copy(buffer, i + 7, buffer, i + 1, len - (i + 7));
                    len -= 6;
                    i = 0;
                    continue;
                }
            }

            i++;
        }

        return len;
    }

    private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';
}
