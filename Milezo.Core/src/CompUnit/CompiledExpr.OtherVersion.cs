/*
 * Holds the outcome of compiling an expression: either a command list, or an error message with
 * its position and line, plus flags and a constant value. Properties are set only at construction,
 * from inside the assembly.
 */
using System;
using System.Collections.Generic;
using Milezo.Core.Accounting;

namespace Milezo.Core.CompUnit;

/// <summary>Результат компиляции выражения: байт-код или ошибка с позицией.</summary>
public sealed class CompiledExpr
{
    /// <summary>
    /// Defaults to an empty array, so a failed compilation still yields a usable empty list.
    /// </summary>
    public IReadOnlyList<CmdNode> Commands { get; internal init; } = Array.Empty<CmdNode>();
    public string? Error { get; internal init; }
    public int ErrorPos { get; internal init; }
    public int ErrorLineNum { get; internal init; }
    public bool ConstFlag { get; internal init; }
    public bool UsedSummaFlag { get; internal init; }
    public bool DependMF { get; internal init; }
    public bool DependML { get; internal init; }
    public bool DependDF { get; internal init; }
    public bool DependDL { get; internal init; }
    public bool DependCT { get; internal init; }
    public bool DependUser { get; internal init; }
    public bool DependGed { get; internal init; }
    public bool DependSed { get; internal init; }
    public double ConstValue { get; internal init; }
}
