/*
 * Declares a message-only exception and an immutable cell holding text, number and a numeric flag.
 */
using Milezo.Core.Parsing;

namespace Milezo.Core.CompUnit;

internal sealed class TableFunctionException : Exception
{
    public TableFunctionException(string message) : base(message) { }
}

internal readonly record struct TableCell(string Text, double Number, bool IsNumeric);
