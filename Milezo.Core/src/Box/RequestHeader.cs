namespace Milezo.Core.Box;

/// <summary>
/// Строка запроса BOX: пользователь, пароль, строка желания и директива, разделённые байтом
/// <see cref="SeparatorByte"/>. Из строки желания берутся режимы, серверные фильтры и до десяти
/// блоков контекста.
/// </summary>
public sealed class RequestHeader
{
    /// <summary>Разделитель полей строки запроса ('·' в CP866).</summary>
    public const byte SeparatorByte = 250;

    /// <summary>Предел длины пользователя, пароля и серверных фильтров.</summary>
    public const int UserPswdLimit = 12;

    /// <summary>Число блоков контекста и ширина каждого поля блока.</summary>
    public const int ContextLimit = 10;

    /// <summary>Режим десятичной запятой: символ желания [1] — '1' или '3'.</summary>
    public bool CommaNumbersMode { get; private set; }

    /// <summary>Режим полной точности: символ желания [1] — '2' или '3'.</summary>
    public bool FullAccuracyMode { get; private set; }

    /// <summary>Символ желания [4] — '1'.</summary>
    public bool LineAfterAnswerMode { get; private set; }

    /// <summary>Символ желания [6]: 'A'..'a' → 1..33, причём 'A' даёт 0.</summary>
    public int ForDF { get; private set; }

    /// <summary>Символ желания [7]: 'A'..'a' → 1..33.</summary>
    public int ForDL { get; private set; }

    /// <summary>Пользователь: верхний регистр латиницы, обрезка до <see cref="UserPswdLimit"/>.</summary>
    public string User { get; private set; } = "";

    /// <summary>Пароль: обрезка до <see cref="UserPswdLimit"/>, без перевода регистра.</summary>
    public string Pswd { get; private set; } = "";

    public string Desire { get; private set; } = "";

    /// <summary>Директива: остаток строки после третьего разделителя.</summary>
    public string Directive { get; private set; } = "x";

    /// <summary>Исходная строка запроса целиком.</summary>
    public string RawLine { get; private set; } = "";

    /// <summary>1-based позиция начала директивы в строке запроса.</summary>
    public int ReqAreaI { get; private set; } = 1;

    public int NNN { get; private set; } = 6;

    /// <summary>Символ желания [3]: 'A'..'L' → 1..12.</summary>
    public int ForMF { get; private set; } = 1;

    /// <summary>Сбрасывается, если символ желания [4] — '2'.</summary>
    public bool ReRunFormMode { get; private set; } = true;

    /// <summary>Символ желания [5]: 'A'..'L' → 1..12.</summary>
    public int ForML { get; private set; } = 12;

    /// <summary>Серверный фильтр: позиции желания [8, 20); пустой — пробел.</summary>
    public string ServerFilter1 { get; private set; } = "";

    /// <summary>Серверный фильтр: позиции желания [20, 32); пустой — пробел.</summary>
    public string ServerFilter2 { get; private set; } = "";

    /// <summary>Блоки контекста желания.</summary>
    public DesireContext[] Contexts { get; } = new DesireContext[ContextLimit];

    /// <summary>Число блоков контекста с непустым F.</summary>
    public int ContextCounter { get; private set; }

    public IReadOnlyList<byte[]>? FormBodyLines { get; set; }

    /// <summary>
    /// Разбор строки запроса. Поля, которых нет в строке, остаются по умолчанию; строка
    /// желания разбирается, только если за ней есть директива.
    /// </summary>
    public static RequestHeader Parse(byte[] line)
    {
        // RawLine is set before any check, so even a line without separators keeps its text.
        var h = new RequestHeader { RawLine = Decode(line, 0, line.Length) };

        int separator = IndexOfSeparator(line, 0);
        if (separator < 0)
        {
            return h;
        }

        // Only the user is case-folded; the password keeps its case for an exact comparison.
        h.User = Truncate(UpCaseAscii(Decode(line, 0, separator)), UserPswdLimit);

        int pos = separator + 1;
        // Any field that is missing leaves the later fields at their defaults, including Directive
        // "x" and ReqAreaI 1.
        if (pos >= line.Length)
        {
            return h;
        }

        separator = IndexOfSeparator(line, pos);
        if (separator < 0)
        {
            return h;
        }

        h.Pswd = Truncate(Decode(line, pos, separator), UserPswdLimit);

        pos = separator + 1;
        if (pos >= line.Length)
        {
            return h;
        }

        separator = IndexOfSeparator(line, pos);
        if (separator < 0)
        {
            return h;
        }

        h.Desire = Decode(line, pos, separator);

        pos = separator + 1;
        if (pos >= line.Length)
        {
            return h;
        }

        // Desire is parsed only when a non-empty directive follows its separator, so a trailing
        // separator with nothing after it keeps the defaults.
        h.ParseDesire();
        h.Directive = Decode(line, pos, line.Length);
        // Converts to 1-based: with the directive starting at byte index 30, ReqAreaI is 31.
        h.ReqAreaI = pos + 1;
        return h;
    }

    /// <summary>
    /// Разбор строки желания: режимы, серверные фильтры и блоки контекста.
    /// </summary>
    private void ParseDesire()
    {
        string d = Desire;

        if (d.Length > 1)
        {
            // Any other character leaves both modes off; '3' turns on both.
            switch (d[1])
            {
                case '1':
                    CommaNumbersMode = true;
                    break;
                case '2':
                    FullAccuracyMode = true;
                    break;
                case '3':
                    CommaNumbersMode = true;
                    FullAccuracyMode = true;
                    break;
            }
        }

        if (d.Length > 3 && d[3] is >= 'A' and <= 'L')
        {
            // 'A' gives 1 and 'L' gives 12; a character outside that range keeps the default of 1.
            ForMF = d[3] - 'A' + 1;
        }

        if (d.Length > 4)
        {
            if (d[4] == '1')
            {
                LineAfterAnswerMode = true;
            }
            else if (d[4] == '2')
            {
                // '1' and '2' are exclusive, so setting LineAfterAnswerMode never clears
                // ReRunFormMode.
                ReRunFormMode = false;
            }
        }
        if (d.Length > 5 && d[5] is >= 'A' and <= 'L')
        {
            ForML = d[5] - 'A' + 1;
        }

        // The range 'A'..'a' also includes the characters [\]^_` between the two alphabets, giving
        // 27..32; 'a' gives 33.
        if (d.Length > 6 && d[6] is >= 'A' and <= 'a')
        {
            ForDF = d[6] - 'A' + 1;
            if (ForDF == 1)
            {
                // 'B' also gives 2 while 'A' gives 0, so the value 1 is never produced.
                ForDF = 0;
            }
        }

        if (d.Length > 7 && d[7] is >= 'A' and <= 'a')
        {
            ForDL = d[7] - 'A' + 1;
        }

        // Filters sit at fixed columns of 12: [8,20) and [20,32). A short desire line gives " ".
        ServerFilter1 = StripOrSpace(Copy(d, 8, UserPswdLimit));
        ServerFilter2 = StripOrSpace(Copy(d, 20, UserPswdLimit));

        for (int i = 0; i < ContextLimit; i++)
        {
            // Block i begins at column 32+20i: F is 10 characters and V the next 10; block 9 spans
            // [212,232).
            string f = StripStr(Copy(d, 32 + i * 20, ContextLimit));
            string v = StripStr(Copy(d, 42 + i * 20, ContextLimit));
            if (v.Length == 0)
            {
                v = " ";
            }

            // Empty blocks still fill their slot; blocks are not packed, so the count may not
            // match the indices of filled blocks.
            if (f.Length > 0)
            {
                ContextCounter++;
            }

            Contexts[i] = new DesireContext(f, v);
        }
    }

    private static int IndexOfSeparator(byte[] line, int from)
    {
        for (int i = from; i < line.Length; i++)
        {
            if (line[i] == SeparatorByte)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The range is half-open [from,to); the separator byte at `to` is excluded.
    /// </summary>
    private static string Decode(byte[] line, int from, int to) => MilezoEncoding.Cp866.GetString(line, from, to - from);

    /// <summary>
    /// Верхний регистр латиницы, 0x61..0x7A; прочие символы неизменны.
    /// </summary>
    private static string UpCaseAscii(string s)
    {
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            chars[i] = MilezoAscii.UpCase(chars[i]);
        }

        return new string(chars);
    }

    private static string Truncate(string s, int limit) => s.Length > limit ? s[..limit] : s;

    private static string Copy(string s, int start, int len)
    {
        if (start >= s.Length)
        {
            return "";
        }

        // Clamped so that a desire line shorter than the field yields a partial field instead of
        // throwing.
        return s.Substring(start, Math.Min(len, s.Length - start));
    }

    /// <summary>
    /// Обрезка концевых пробелов; пустой результат заменяется одним пробелом.
    /// </summary>
    private static string StripOrSpace(string s)
    {
        s = StripStr(s);
        return s.Length == 0 ? " " : s;
    }

    private static string StripStr(string s)
    {
        int end = s.Length;
        while (end > 0 && s[end - 1] == ' ')
        {
            end--;
        }

        return s[..end];
    }
}
