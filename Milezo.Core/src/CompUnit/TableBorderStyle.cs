/*
 * Table border styles, with fixed numeric values 0 to 2.
 */
namespace Milezo.Core.CompUnit;

internal enum TableBorderStyle {
    Single = 0,
    Double = 1,
    None = 2,
}
