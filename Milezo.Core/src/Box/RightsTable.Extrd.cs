using System.Globalization;
using System.Text;
using Milezo.Core.Accounting;

namespace Milezo.Core.Box;

// Вывод прав в поля uf.* отделён от таблицы: он нужен только серверу (ExtrdRuntime).
public sealed partial class RightsTable
{
    // ------------------------------------------------------------------ запись прав

    /// <summary>
    /// Выводит права в поля <c>uf.1</c>, <c>uf.2</c>, …, по одному описателю на поле:
    /// имя (с паролем), <c> T</c> — ветви, <c> R</c> — формы, <c> J</c> — журнал,
    /// <c> D</c> — удаление, <c> E</c>, <c> P</c>, <c> U</c>. Возвращает число полей.
    /// </summary>
    public int OutRightsToExtrd(ExtrdRuntime extrd, bool withPswd)
    {
        int counter = 0;
        void Put(string s) => extrd.Set("uf." + (++counter).ToString(CultureInfo.InvariantCulture), s, SuperValue.V);

        foreach (RightsEntry u in Users)
        {
            // Without the password the name is still followed by a space, so the field has the
            // same shape either way.
            Put(withPswd ? u.User + " " + u.Pswd : u.User + " ");

            // The T field is written only when the first branch has a first level, and it wraps
            // each branch in BranchMark and ends with one more, the same form ParseT reads.
            if (u.Branches.Count > 0 && u.Branches[0].Level1.Length > 0)
            {
                StringBuilder sb = new(" T ");
                foreach (BranchRight b in u.Branches)
                {
                    sb.Append(BranchMark).Append(b.Level1);
                    if (b.Level2.Length > 0) { sb.Append('`').Append(b.Level2); }
                    if (b.Level3.Length > 0) { sb.Append('`').Append(b.Level3); }
                }
                sb.Append(BranchMark);
                Put(sb.ToString());
            }
            if (u.Forms.Count > 0)
            {
                Put(" R " + string.Join("", u.Forms.Select(f => f + " ")));
            }
            if (u.JournalUsers.Count > 0)
            {
                Put(" J " + string.Join("", u.JournalUsers.Select(f => f + " ")));
            }
            if (u.DeleteUsers.Count > 0)
            {
                Put(" D " + string.Join("", u.DeleteUsers.Select(f => f + " ")));
            }
            if (u.RightE) { Put(" E"); }
            // P is written back as the original line, since the month set alone does not show
            // which form of P was used.
            if (u.RightP) { Put(u.PeriodSpec); }
            if (u.RightU) { Put(" U"); }

            // Refreshed after each user so the count stays correct even if output stops partway.
            extrd.Set("uf.N", "", counter);
        }
        return counter;
    }
}
