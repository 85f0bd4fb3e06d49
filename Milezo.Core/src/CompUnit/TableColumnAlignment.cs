/*
 * Column alignments for tables, with fixed numeric values 0 to 2.
 */
namespace Milezo.Core.CompUnit;

internal enum TableColumnAlignment {
    Left = 0,
    Right = 1,
    Center = 2,
}
