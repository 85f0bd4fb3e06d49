/*
 * Immutable record of an expression's outcome: an error with its position and line, or command
 * nodes, a constant flag and value, and dependency flags, all set only within the assembly.
 */
using System;
using System.Collections.Generic;

namespace Milezo.Core.CompUnit;

public sealed class CompiledExpr
{
    public string? Error { get; internal init; }
    public int ErrorPos { get; internal init; }
    public int ErrorLineNum { get; internal init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<CmdNode> Commands { get; internal init; } = Array.Empty<CmdNode>();
    public bool ConstFlag { get; internal init; }
    public double ConstValue { get; internal init; }
    public bool UsedSummaFlag { get; internal init; }
    public bool DependMF { get; internal init; }
    public bool DependML { get; internal init; }
    public bool DependDF { get; internal init; }
    public bool DependDL { get; internal init; }
    public bool DependCT { get; internal init; }
    public bool DependUser { get; internal init; }
    public bool DependGed { get; internal init; }
    public bool DependSed { get; internal init; }
}
