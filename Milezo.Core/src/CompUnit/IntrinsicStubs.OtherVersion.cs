/*
 * Declares two internal enums, one for table border styles and one for column alignments, each
 * numbered explicitly from zero.
 */
#pragma warning disable IDE0060, MA0016, MA0051, SA1204

namespace Milezo.Core.CompUnit
{
    internal enum TableBorderStyle
    {
        Single = 0,
        Double = 1,
        None = 2,
    }

    internal enum TableColumnAlignment
    {
        Left = 0,
        Right = 1,
        Center = 2,
    }
}
