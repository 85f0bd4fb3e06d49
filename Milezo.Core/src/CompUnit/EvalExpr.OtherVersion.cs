using Milezo.Core.Accounting;

namespace Milezo.Core.CompUnit;

/// <summary>
/// Результат вычисления выражения ($-подстановки формы/отчёта): значение или ошибка.
/// </summary>
public sealed class EvalResult
{
    public string? Error { get; internal init; }
    public double Value { get; internal init; }
}

/// <summary>
/// Вычисление $-выражений формы/отчёта: компиляция (<see cref="ExprCompiler"/>) →
/// выполнение (<see cref="Computer"/>) → значение или ошибка.
/// </summary>
public static class EvalExpr
{
    /// <summary>Вычисляет выражение. userRightE = право E текущего пользователя.</summary>
    public static EvalResult Eval(string s, VarBlock vars, bool userRightE, string? workDirName = null, AccountingRuntime? accounting = null, string userName = "")
    {
        // Users without right E compile with ECheckFlag set.
        var compiler = new ExprCompiler { ECheckFlag = !userRightE, Accounts = accounting?.Accounts };
        var res = compiler.CompileExpr(s, vars);
        if (res.Error != null) return new EvalResult { Error = res.Error };
        var computer = new Computer(vars) { WorkDirName = workDirName, Accounting = accounting, UserName = userName };
        if (accounting != null) computer.Accounts = accounting.Accounts;
        // Вычисление выражения не должно само менять состояние бухгалтерии (кеш Accounts).
        var prevReadOnly = accounting?.ReadOnly ?? true;
        // The previous flag is restored in finally, even if Run throws. With no accounting nothing
        // is touched.
        if (accounting != null) accounting.ReadOnly = true;
        ComputerResult execRes;
        try { execRes = computer.Run(res.Commands); }
        finally { if (accounting != null) accounting.ReadOnly = prevReadOnly; }
        if (execRes.Error != null) return new EvalResult { Error = execRes.Error };
        // A SuperValue result carries text, not a number. The text is returned as a quoted error
        // with value 0.
        if (SuperValue.Is(execRes.DoubleValue)) return new EvalResult { Error = "'" + execRes.StringValue + "'", Value = 0 };
        return new EvalResult { Value = execRes.DoubleValue };
    }
}
