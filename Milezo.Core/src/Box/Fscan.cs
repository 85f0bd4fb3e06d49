using System.Globalization;

namespace Milezo.Core.Box;

/// <summary>
/// Лексический анализатор строки директивы. После конструктора текущая лексема — первая.
/// </summary>
public sealed class Fscan
{
    /// <summary>
    /// Fragments are delimited by this character and taken verbatim, including spaces and the
    /// closing mark.
    /// </summary>
    private const char BranchMark = '·';

    private readonly string _src;
    private int _pos;
    private char _ch;

    /// <summary>Текущая лексема; идентификаторы — в верхнем регистре латиницы.</summary>
    public string Sym { get; private set; } = "";

    /// <summary>Значение числовой лексемы.</summary>
    public double Val { get; private set; }

    /// <summary>Достигнут конец строки.</summary>
    public bool Eol { get; private set; }

    /// <summary>Текущая лексема — число.</summary>
    public bool IsNumber { get; private set; }

    /// <summary>Текущая лексема — идентификатор.</summary>
    public bool IsIdent { get; private set; }

    /// <summary>Позиция чтения 1-based: позиция ПОСЛЕ текущей лексемы.</summary>
    public int Pos => _pos + 1;

    /// <summary>Текущий прочитанный символ; после конца строки — '\0'.</summary>
    public char Ch => _ch;

    public Fscan(string src)
    {
        _src = src;
        // Primes the first non-blank character so that the Next call makes the first token
        // current.
        GetNonBlank();
        Next();
    }

    /// <summary>Возврат позиции чтения (1-based, как <see cref="Pos"/>).</summary>
    public void ResetPos(int pos) => _pos = pos - 1;

    /// <summary>
    /// Сканирование очередной лексемы: десятичное число (со знаком), идентификатор <c>[A-Za-z_]</c>
    /// с хвостом <c>[A-Za-z_0-9-]</c>, заключённый в <c>·</c> фрагмент целиком,
    /// однобуквенные <c>, ; = { }</c>; прочий символ даёт <c>UNDEF</c>.
    /// </summary>
    public void Next()
    {
        // Flags are reset on every call, so an error token leaves both IsNumber and IsIdent false.
        Sym = "";
        IsNumber = false;
        IsIdent = false;
        bool signError = false;

        // A sign becomes part of the number; "-5" gives Val -5, but a bare "-" followed by a
        // non-digit gives "ERROR 1".
        if (_ch is '+' or '-')
        {
            Sym += _ch;
            GetCh();
            if (!IsDigit(_ch))
            {
                Sym = "ERROR 1";
                signError = true;
            }
        }

        if (signError)
        {
            // Знак без цифр: лексема уже помечена ошибкой.
        }
        else if (IsDigit(_ch))
        {
            while (IsDigit(_ch))
            {
                Sym += _ch;
                GetCh();
            }

            // Only one dot is taken; "1.2.3" scans as "1.2" and the next token starts at the
            // second dot.
            if (_ch == '.')
            {
                Sym += _ch;
                GetCh();
                while (IsDigit(_ch))
                {
                    Sym += _ch;
                    GetCh();
                }
            }

            if (!double.TryParse(Sym, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                Sym = "ERROR 2";
            }
            else
            {
                Val = v;
                IsNumber = true;
            }
        }
        else if (IsLetter(_ch))
        {
            // Letters are folded to upper case, while the digits, '-' and '_' in the tail are
            // kept, so "ab-1" becomes "AB-1".
            while (IsLetter(_ch) || IsDigit(_ch) || _ch is '-' or '_')
            {
                Sym += MilezoAscii.UpCase(_ch);
                GetCh();
            }

            IsIdent = true;
        }
        else if (_ch == BranchMark)
        {
            Sym += _ch;
            do
            {
                GetCh();
                // A missing closing mark yields "ERROR 3" and leaves the scanner at end of line.
                if (Eol)
                {
                    Sym = "ERROR 3";
                    break;
                }

                // The loop stops on the closing mark and leaves it current, so a following
                // fragment starts from it: "·A·B·" scans as "·A·" and "·B·".
                Sym += _ch;
            }
            while (_ch != BranchMark);
        }
        else if (_ch is ',' or ';' or '=' or '{' or '}')
        {
            Sym += _ch;
            GetCh();
        }
        else
        {
            Sym = "UNDEF";
            GetCh();
        }

        // Skips trailing blanks so that Pos and Ch already point at the next token.
        if (_ch == ' ')
        {
            GetNonBlank();
        }
    }

    /// <summary>Пропуск пробелов; после конца строки <see cref="Ch"/> — '\0'.</summary>
    public void GetNonBlank()
    {
        do
        {
            GetCh();
        }
        while (_ch == ' ');
    }

    private void GetCh()
    {
        // Eol becomes true only when reading beyond the end; the last real character still arrives
        // with Eol false.
        Eol = _pos >= _src.Length;
        _ch = Eol ? '\0' : _src[_pos++];
    }

    private static bool IsDigit(char c) => c is >= '0' and <= '9';

    private static bool IsLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_';
}
