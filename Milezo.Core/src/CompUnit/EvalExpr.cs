/*
 * Compiles an expression string against a variable block, runs the resulting commands and turns an
 * error from either stage into an EvalResult. Any supplied accounting is shared with the compiler
 * and the executor and is held read-only during the run.
 */
using Milezo.Core.Accounting;

namespace Milezo.Core.CompUnit;

public sealed class EvalResult
{
    public string? Error { get; internal init; }
    public double Value { get; internal init; }
}

public static class EvalExpr
{
    public static EvalResult Eval(
        string s, VarBlock vars,
        bool userRightE,
        string? workDirName = null,
        AccountingRuntime? accounting = null,
        string userName = "")
    {
        var compiler = new ExprCompiler
        {
            ECheckFlag = !userRightE,
            Accounts = accounting?.Accounts,
        };

        var res = compiler.CompileExpr(s, vars);
        if (res.Error != null)
            return new EvalResult { Error = res.Error };

        var computer = new Computer(vars)
        {
            WorkDirName = workDirName,
            Accounting = accounting,
            UserName = userName,
        };
        if (accounting != null)
            computer.Accounts = accounting.Accounts;

        // The prior state is saved, and the finally block restores it even if Run throws.
        var prevReadOnly = accounting?.ReadOnly ?? true;
        if (accounting != null)
            accounting.ReadOnly = true;
        ComputerResult execRes;
        try
        {
            execRes = computer.Run(res.Commands);
        }
        finally
        {
            if (accounting != null)
                accounting.ReadOnly = prevReadOnly;
        }

        if (execRes.Error != null)
            return new EvalResult { Error = execRes.Error };

        // A SuperValue result becomes an error quoting its string value.
        if (SuperValue.Is(execRes.DoubleValue))
            return new EvalResult { Error = $"'{execRes.StringValue}'", Value = 0.0 };

        return new EvalResult  { Value = execRes.DoubleValue };
    }
}
