namespace Milezo.Core.Box;

/// <summary>
/// Взятие краткого результата операции. Условия: директива начинается с <c>O</c> без учёта
/// регистра, до первого <c>·</c>-фрагмента нет лексемы <c>KEY</c> или <c>KEY=…</c>, в выходе
/// нет строки с префиксом <c>E-</c>. Результат — незакрытый фрагмент выхода без окаймляющих
/// пробелов, если он не пуст.
/// </summary>
internal static class OperationCodeExtract
{
    /// <summary>
    /// <paramref name="directive"/> — директива вызова,
    /// <paramref name="answer"/> — выход отработки. Иначе — <c>null</c>.
    /// </summary>
    public static string? Extract(string directive, DispatchResult answer)
    {
        // Only the first character is checked and folded, so an empty directive or one starting
        // with anything else is not an operation.
        if (directive.Length == 0 || MilezoAscii.UpCase(directive[0]) != 'O')
        {
            return null;
        }

        if (HasKeyToken(directive))
        {
            return null;
        }

        // An error line anywhere in the output, closed or still pending, suppresses the short
        // result.
        if (answer.Lines.Any(l => l.StartsWith("E-", StringComparison.Ordinal))
            || (answer.TrailingFragment?.StartsWith("E-", StringComparison.Ordinal) == true))
        {
            return null;
        }

        // A whitespace-only fragment gives null, the same as no fragment at all.
        string ans = answer.TrailingFragment?.Trim() ?? "";
        return ans.Length > 0 ? ans : null;
    }

    private static bool HasKeyToken(string directive)
    {
        foreach (string token in directive.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Tokens come from spaces, so a fragment whose contents contain KEY is never inspected
            // once the mark starts a token.
            if (token[0] == '·')
            {
                break;
            }

            if (token.Equals("KEY", StringComparison.OrdinalIgnoreCase)
                || token.StartsWith("KEY=", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
