using Milezo.Core.Records;
using Milezo.Core.Trees;

namespace Milezo.Core.Accounting;

/// <summary>
/// Числовые примитивы PASCAL из GENERAL.PAS: нормализация пустого счёта,
/// SGN/SG0, множества битовой маски и вычисление SAF/SA/SDF/SKF/OD/OK/PP
/// из уже подготовленных записей и таблиц сальдо.
/// </summary>
public static class AccountMath
{
    /// <summary>Константа отсутствующего счёта SAF.</summary>
    public const double EmptyAccount = -9.999e+23;
    /// <summary>
    /// The empty-account zone is an open interval around EmptyAccount, so -9.999e+23 tests as empty
    /// even after small rounding drift.
    /// </summary>
    private const double EmptyAccMin = -1e+24;
    private const double EmptyAccMax = -9.998e+23;

    /// <summary>Зона VMR001 IS_EMPTY_ACC(r) = r in (EmptyAccMin, EmptyAccMax).</summary>
    public static bool IsEmptyAccount(double r) =>
        r > EmptyAccMin && r < EmptyAccMax;

    /// <summary>Наблюдаемое MILEZO SGN(r) = max(0, r).</summary>
    public static double SgnFun(double r) => r < 0.0 ? 0.0 : r;

    /// <summary>IN(i,s).</summary>
    public static bool MyIn(int i, ushort s) => (1 << i & s) != 0;

    /// <summary>MY_RANGE(m1,m2).</summary>
    public static ushort MyRange(int m1, int m2)
    {
        ushort r = 0;
        // Bits run from m1 to m2 inclusive; with m1 greater than m2 the mask stays zero. Example:
        // MyRange(2, 4) is 0b11100 = 28.
        for (int i = m1; i <= m2; i++) r |= (ushort)(1 << i);
        return r;
    }

    /// <summary>Подмножество битовой маски.</summary>
    public static bool MySubset(ushort s, ushort s2) => (s | s2) == s2;

    /// <summary>VMR001 SAF_FUN(p, M).</summary>
    public static double SAF(AccountNode p, int m)
    {
        AcntRecord rec = p.Record;
        double r = rec.Saldo0;
        AcntRestRecord rest = rec.GetRest();
        for (int i = 1; i <= m; i++)
        {
            // A month whose bit is set in ZeroD or ZeroC contributes nothing to that side,
            // whatever the stored turnover is.
            if (!MyIn(i, rec.ZeroD)) r += rest.GetDebet(i);
            if (!MyIn(i, rec.ZeroC)) r -= rest.GetCredit(i);
        }

        // The M_OD/M_OK pair is added only when month MC falls within 1..m; an MC of zero never
        // qualifies.
        if (rec.MC >= 1 && rec.MC <= m)
            r += rec.M_OD - rec.M_OK;
        return r;
    }

    /// <summary>VMR001 SA_FUN(s, M) через trav с обработкой отсутствующего счёта.</summary>
    public static double SA(AccountTree tree, string s, int m)
    {
        AccountNode? p = tree?.Find(s);
        return p is null ? EmptyAccount : SAF(p, m);
    }

    /// <summary>VMR001 SD_FUN: лист, либо сумма SG0 всех прямых потомков.</summary>
    public static double SDF(AccountNode p, int m)
    {
        // A leaf uses its own balance; a parent sums positive child balances, so debit and credit
        // children are not netted against each other.
        if (p.Children.Count == 0) return SgnFun(SAF(p, m));
        double r = 0.0;
        foreach (AccountNode ch in p.Children) r += SgnFun(SAF(ch, m));
        return r;
    }

    /// <summary>VMR001 SK_FUN: как SDF, но берёт credit-ветвь сальдо.</summary>
    public static double SKF(AccountNode p, int m)
    {
        if (p.Children.Count == 0) return SgnFun(-SAF(p, m));
        double r = 0.0;
        foreach (AccountNode ch in p.Children) r += SgnFun(-SAF(ch, m));
        return r;
    }

    /// <summary>VMR001 OD_FUN.</summary>
    public static double ODF(AccountNode p, int m1, int m2)
    {
        AcntRecord rec = p.Record;
        double od = 0.0;
        // When every month in m1..m2 is zeroed, the rest record is never fetched.
        if (!MySubset(MyRange(m1, m2), rec.ZeroD))
        {
            AcntRestRecord rest = rec.GetRest();
            for (int i = m1; i <= m2; i++)
                if (!MyIn(i, rec.ZeroD)) od += rest.GetDebet(i);
        }

        if (rec.MC >= m1 && rec.MC <= m2)
            od += rec.M_OD;
        return od;
    }

    /// <summary>VMR001 OK_FUN.</summary>
    public static double OKF(AccountNode p, int m1, int m2)
    {
        AcntRecord rec = p.Record;
        double ok = 0.0;
        if (!MySubset(MyRange(m1, m2), rec.ZeroC))
        {
            AcntRestRecord rest = rec.GetRest();
            for (int i = m1; i <= m2; i++)
                if (!MyIn(i, rec.ZeroC)) ok += rest.GetCredit(i);
        }

        if (rec.MC >= m1 && rec.MC <= m2)
            ok += rec.M_OK;
        return ok;
    }

    /// <summary>VMR001 PP(s,M,N) — суммарный параметр от 1..M.</summary>
    public static double PP(AccountTree tree, string s, int m, int n)
    {
        AccountNode? p = tree?.Find(s);
        // A missing account yields the EmptyAccount sentinel rather than zero, so callers can test
        // it with IsEmptyAccount.
        if (p is null) return EmptyAccount;

        AcntRecord rec = p.Record;
        AcntRestRecord rest = rec.GetRest();
        double r = rest.GetParamV0(n);
        ushort zp = rec.GetZeroP(n);
        for (int i = 1; i <= m; i++)
            if (!MyIn(i, zp)) r += rest.GetParamV(n, i);
        return r;
    }

}
