namespace Milezo.Core;

/// <summary>
/// «Сверхзначение»: число, которым помечено строковое значение переменной или поля
/// (то же, что SimpleDirectives.RafineRfz).
/// </summary>
public static class SuperValue
{
    public const double V = 3.14159265358e+27;

    /// <summary>Помечено ли значение как строковое.</summary>
    public static bool Is(double r) => r == V;

    /// <summary>Строковое ли хотя бы одно из двух значений.</summary>
    public static bool Is2(double r1, double r2) => Is(r1) || Is(r2);
}
