namespace Milezo.Core.Box;

/// <summary>
/// Блок контекста желания: F — позиции [32 + i*20, 42 + i*20), V — позиции
/// [42 + i*20, 52 + i*20) строки желания, без концевых пробелов; пустое V заменяется пробелом.
/// </summary>
public readonly record struct DesireContext(string F, string V);
