/*
 * Builds text tables line by line. Columns are declared with AddColumn and row separators can be
 * switched on; then Header, Row and Close each return the lines to print. The instance tracks its
 * columns, whether the header was emitted and how many rows followed. Calls out of that order or
 * with bad input throw TableFunctionException. Data and border lines all share the width from
 * TotalWidth. Wrapped text may take several lines, and numbers are formatted through FstFormat.
 */
namespace Milezo.Core.CompUnit;

internal sealed class TableFunctionException(string message) : Exception(message);
internal readonly record struct TableCell(string Text, double Number, bool IsNumeric);

/// <summary>
/// Unicode-таблицы XRW (UFCrwTRY.pas/UFRW.pas).
/// </summary>
internal sealed class TableRenderer
{
    private readonly TableBorderStyle _style;
    private readonly List<Column> _columns = [];
    private bool _rowSeparators;
    /// <summary>
    /// Counts Row calls. The count decides the separator before each later row and blocks
    /// EnableRowSeparators once data has started.
    /// </summary>
    private int _rowsEmitted;
    public bool HeaderEmitted { get; private set; }

    public TableRenderer(TableBorderStyle style) => _style = style;

    public static TableBorderStyle ParseStyle(string value) => value.ToUpperInvariant() switch
    {
        "SINGLE" => TableBorderStyle.Single,
        "DOUBLE" => TableBorderStyle.Double,
        "NONE" => TableBorderStyle.None,
        _ => throw new TableFunctionException("Неизвестный стиль рамки таблицы")
    };

    public static TableColumnAlignment ParseAlignment(string value) => value.ToUpperInvariant() switch
    {
        "LEFT" => TableColumnAlignment.Left,
        "RIGHT" => TableColumnAlignment.Right,
        "CENTER" => TableColumnAlignment.Center,
        _ => throw new TableFunctionException("Неизвестное выравнивание колонки таблицы")
    };

    public void AddColumn(string title, int width, TableColumnAlignment alignment, int? decimals, bool wrap)
    {
        if (HeaderEmitted)
            throw new TableFunctionException("Колонку нельзя добавить после заголовка таблицы");
        if (width < 1)
            throw new TableFunctionException("Ширина колонки таблицы должна быть положительной");
        _columns.Add(new Column(title, width, alignment, decimals, wrap));
        // The column is added before the width check and taken back out when it is too wide.
        if (TotalWidth() > 255)
        {
            _columns.RemoveAt(_columns.Count - 1);
            throw new TableFunctionException("Общая ширина таблицы превышает 255 символов");
        }
    }

    public void EnableRowSeparators()
    {
        // This may still be called after the header, as long as no row has been emitted.
        if (_rowsEmitted > 0)
            throw new TableFunctionException("Разделители строк включаются до начала данных таблицы");
        _rowSeparators = true;
    }

    public IReadOnlyList<string> Header(TableColumnAlignment alignment = TableColumnAlignment.Center)
    {
        EnsureCanPrint();
        if (HeaderEmitted) throw new TableFunctionException("Заголовок таблицы уже выведен");
        HeaderEmitted = true;
        // Without borders the header is just the title line. Every title uses the alignment
        // argument, not its column's own alignment.
        if (_style == TableBorderStyle.None)
            return [DataLine(_columns.Select(c => Align(c.Title, c.Width, alignment)))];
        return [Border('┌', '┬', '┐', '╔', '╦', '╗'), DataLine(_columns.Select(c => Align(c.Title, c.Width, alignment))), MiddleBorder()];
    }

    public IReadOnlyList<string> Row(IReadOnlyList<TableCell> values, bool commaNumbers)
    {
        EnsureCanPrint();
        if (!HeaderEmitted)
            throw new TableFunctionException("Строка таблицы выводится после её заголовка");
        if (values.Count != _columns.Count)
            throw new TableFunctionException("Число ячеек не совпадает с числом колонок таблицы");
        List<List<string>> cells = values.Select((value, i) => CellLines(value, _columns[i], commaNumbers)).ToList();
        // Max always has input, because EnsureCanPrint requires a column and the count check
        // matches cells to columns. Example: two columns, one wrapping to three lines, give three
        // output lines with the shorter cell padded by blanks, plus a separator line on later rows
        // when separators are on.
        int lines = cells.Max(cell => cell.Count);
        List<string> rendered = [];
        if (_rowSeparators && _rowsEmitted > 0 && _style != TableBorderStyle.None)
            rendered.Add(MiddleBorder());
        for (int line = 0; line < lines; line++)
        {
            rendered.Add(DataLine(cells.Select((cell, i) =>
            {
                Column column = _columns[i];
                string value = line < cell.Count ? cell[line] : "";
                // Numeric cells are right-aligned whatever the column's alignment.
                return Align(value, column.Width, values[i].IsNumeric ? TableColumnAlignment.Right : column.Alignment);
            })));
        }
        _rowsEmitted++;
        return rendered;
    }

    public IReadOnlyList<string> Close()
    {
        EnsureCanPrint();
        if (!HeaderEmitted) throw new TableFunctionException("Таблица закрывается после её заголовка");
        return _style == TableBorderStyle.None
            ? Array.Empty<string>()
            : [Border('└', '┴', '┘', '╚', '╩', '╝')];
    }

    private static List<string> CellLines(TableCell value, Column column, bool commaNumbers)
    {
        if (value.IsNumeric)
            return [FstFormat.Fst(value.Number, column.Width, column.Decimals ?? 0, true, commaNumbers)];
        if (!column.Wrap)
            return [value.Text];
        return WrapText(value.Text, column.Width);
    }

    private static List<string> WrapText(string value, int width)
    {
        if (value.Length <= width || string.IsNullOrWhiteSpace(value)) return [value];
        List<string> result = [];
        string rest = value;
        while (rest.Length > width)
        {
            string line = rest[..width];
            // Breaks at the last space within the first width characters. A space at index 0 is
            // not used, so the text is cut hard instead of leaving an empty line. With width 10,
            // "alpha beta gamma" has its last space at 5, giving "alpha" and then "beta gamma",
            // which fits.
            int split = line.LastIndexOf(' ');
            if (split > 0)
            {
                result.Add(rest[..split].TrimEnd());
                rest = rest[(split + 1)..].TrimStart();
            }
            else
            {
                result.Add(line);
                rest = rest[width..];
            }
        }
        result.Add(rest);
        return result;
    }

    private void EnsureCanPrint()
    {
        if (_columns.Count == 0) throw new TableFunctionException("В таблице не объявлены колонки");
    }

    /// <summary>
    /// With borders, a vertical bar stands before each column plus one closing bar, so widths 10
    /// and 20 give 33. Without borders only the single spaces between columns count, giving 31.
    /// </summary>
    private int TotalWidth() => _style != TableBorderStyle.None
        ? _columns.Sum(c => c.Width) + _columns.Count + 1
        : _columns.Sum(c => c.Width) + _columns.Count - 1;

    private string DataLine(IEnumerable<string> cells)
    {
        string spaceOrVertical = _style == TableBorderStyle.None ? " " : Vertical().ToString();
        string line = string.Join(spaceOrVertical, cells);
        return _style == TableBorderStyle.None ? line : $"{Vertical()}{line}{Vertical()}";
    }

    private string MiddleBorder()
        => Border('├', '┼', '┤', '╠', '╬', '╣');

    /// <summary>
    /// Callers skip this for the None style. The horizontal runs equal the column widths, so the
    /// junctions sit above the vertical bars of data lines.
    /// </summary>
    private string Border(char singleLeft, char singleMiddle, char singleRight,
        char doubleLeft, char doubleMiddle, char doubleRight)
    {
        char left = _style == TableBorderStyle.Double ? doubleLeft : singleLeft;
        char middle = _style == TableBorderStyle.Double ? doubleMiddle : singleMiddle;
        char right = _style == TableBorderStyle.Double ? doubleRight : singleRight;
        char horizontal = _style == TableBorderStyle.Double ? '═' : '─';
        string body = string.Join(middle, _columns.Select(c => new string(horizontal, c.Width)));
        return $"{left}{body}{right}";
    }

    private char Vertical() => _style == TableBorderStyle.Double ? '║' : '│';

    /// <summary>
    /// Longer text is cut. Centring puts the odd extra space on the right, so "ab" in width 5 gets
    /// one space before it and two after.
    /// </summary>
    private static string Align(string value, int width, TableColumnAlignment alignment)
    {
        if (value.Length > width) return value[..width];
        int spare = width - value.Length;
        return alignment switch
        {
            TableColumnAlignment.Right => value.PadLeft(width),
            TableColumnAlignment.Center => value.PadLeft(value.Length + spare / 2).PadRight(width),
            _ => value.PadRight(width)
        };
    }

    private sealed record Column(string Title, int Width, TableColumnAlignment Alignment, int? Decimals, bool Wrap);
}
