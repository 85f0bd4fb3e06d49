using System;
using System.Collections.Generic;
using System.Globalization;
using Milezo.Core.Box;
using static Milezo.Core.Journal.RupCompare;

namespace Milezo.Core.Trees;

/// <summary>
/// Контурный вывод дерева видов операций (cas_outliner / write_cp / select_rst_from_balloon).
/// </summary>
public sealed class RulesOutliner
{
    private const char Indent = '\x11';             // #17 — уровень отступа
    private const char Section = '\x10';            // #16 — разделитель секций строки-проводки
    private const char Dot = '·';                   // #183 — маркер в баллоне и после значения PRAGMA
    private const string PragmaSep = " ·";          // перед значением PRAGMA
    private const int CasRulPathLimit = 20;         // последний индекс пути
    private const int AlfaListLimit = 20;           // начальная вместимость списка алфа

    private readonly IReadOnlyList<BranchRight> _branches;
    private int _level;
    private readonly List<string> _lines = new();
    private readonly string[] _path = new string[CasRulPathLimit + 1]; // индекс 0 не используется
    private readonly List<string> _alfaList = new(AlfaListLimit);

    private RulesOutliner(IReadOnlyList<BranchRight> branches)
    {
        _branches = branches;
        for (int i = 0; i < _path.Length; i++) _path[i] = "";
    }

    /// <summary>
    /// cas_outliner: строки контурного представления дерева с учётом разрешённых ветвей.
    /// </summary>
    public static List<string> OutRules(CasTree tree, IReadOnlyList<BranchRight> branches)
    {
        var outliner = new RulesOutliner(branches);
        outliner.OutCas(tree.Root);
        return outliner._lines;
    }

    /// <summary>
    /// select_rst_from_balloon — часть баллона от символа '·' до ближайшего '\r'
    /// (или до конца); если символа нет — пустая строка.
    /// </summary>
    public static string SelectRstFromBalloon(string s)
    {
        int pos = s.IndexOf(Dot);
        if (pos < 0) return "";
        int eol = s.IndexOf('\r', pos);
        return eol >= 0 ? s[pos..eol] : s[pos..];
    }

    /// <summary>last_cas — узел сам лист или все его дети — листья</summary>
    internal static bool LastCas(CasNode c)
    {
        if (c.IsGroup) return true;
        foreach (var (_, child) in c.Children)
            if (!child.IsGroup) return false;       // есть не-лист — last_cas := false
        return true;
    }

    /// <summary>
    /// write_cp: строка узла, затем для узла с листьями — признак суммы и @алфа-имена дебета и кредита
    /// (каждое один раз) со значением PRAGMA и ' multiline'. Список алфа и уровень общие
    /// для вложенных вызовов.
    /// </summary>
    private void OutCas(CasNode c)
    {
        _level++;
        // The level is increased before the line is written, so the root gets zero indent
        // characters (level 1).
        _lines.Add(IndentString(_level) + (c.Balloon is not null ? c.Name + SelectRstFromBalloon(c.Balloon) : c.Name));
        if (LastCas(c))
        {
            _level++;
            _alfaList.Clear();
            // строка-признак: '$', если хоть одна проводка использует сумму
            bool dollarUnprinted = true;
            foreach (var (_, p) in c.Children)
                if ((p.GroupInfo?.OUsedSumma ?? false) && dollarUnprinted)
                {
                    _lines.Add(IndentString(_level) + Section + "$");
                    dollarUnprinted = false;
                    break;
                }
            if (dollarUnprinted) _lines.Add(IndentString(_level) + Section);
            foreach (var (_, p) in c.Children)
            {
                // Compilation must run before outlining; a leaf without GroupInfo stops the
                // output.
                var info = p.GroupInfo ?? throw new InvalidOperationException(
                    "Дерево видов операций не скомпилировано (CompileTree).");
                if (info.OHotKey)
                {
                    _lines.Add(IndentString(_level) + Section + Section + p.Name);
                    continue;
                }
                int pragmaCount = 0;
                bool multilineUnprinted = true;
                string debet = info.ODebet, credit = info.OCredit;
                // Each @-name is listed once per group; the list is reset for every group.
                if (debet.Length > 0 && debet[0] == '@' && !_alfaList.Contains(debet))
                {
                    _alfaList.Add(debet);
                    debet = debet[1..];
                    string s = IndentString(_level) + Section + debet;
                    if (info.OPragma[pragmaCount] > 0)
                    {
                        s += PragmaSep + info.OPragma[pragmaCount].ToString(CultureInfo.InvariantCulture) + Dot;
                        pragmaCount++;
                    }
                    // "multiline" is written only once, on the debit line if there is one,
                    // otherwise on the credit line.
                    if (info.OMultiLine) { s += " multiline"; multilineUnprinted = false; }
                    _lines.Add(s);
                }
                if (credit.Length > 0 && credit[0] == '@' && !_alfaList.Contains(credit))
                {
                    _alfaList.Add(credit);
                    credit = credit[1..];
                    string s = IndentString(_level) + Section + credit;
                    if (info.OPragma[pragmaCount] > 0)
                        s += PragmaSep + info.OPragma[pragmaCount].ToString(CultureInfo.InvariantCulture) + Dot;
                    if (info.OMultiLine && multilineUnprinted) s += " multiline";
                    _lines.Add(s);
                }
            }
            _level--;
        }
        else
        {
            foreach (var (_, p) in c.Children)
            {
                // Branch filtering applies only at levels 1 to 3, and is skipped entirely when the
                // first branch's Level1 is "ALL".
                if (_level <= 3 && (_branches.Count <= 0 || !EqStrRup(_branches[0].Level1, "ALL")))
                {
                    // путь до текущего уровня: глубже — пусто, на уровне — имя узла
                    for (int j = _level + 1; j <= CasRulPathLimit; j++) _path[j] = "";
                    _path[_level] = p.Name;
                    // can_continue := EXISTS(ветвь): по уровням j = 1..level,
                    // пустое значение ветви при j > 1 не участвует в сравнении;
                    // can_continue начинается с false — пустой список ветвей даёт false
                    bool continueOk = false;
                    foreach (var branch in _branches)
                    {
                        bool branchOk = true;
                        for (int j = 1; j <= _level; j++)
                        {
                            string val = j switch { 1 => branch.Level1, 2 => branch.Level2, _ => branch.Level3 };
                            // An empty Level2 or Level3 acts as a wildcard for that level and
                            // everything below it; an empty Level1 does not.
                            if (j > 1 && val.Length == 0) break;
                            if (!EqStrRup(val, _path[j])) { branchOk = false; break; }
                        }
                        if (branchOk) { continueOk = true; break; }
                    }
                    if (!continueOk) continue;
                }
                OutCas(p);
            }
        }
        _level--;
    }

    /// <summary>
    /// Level 1 gives an empty string, so each level below it adds one indent character.
    /// </summary>
    private static string IndentString(int level) => new(Indent, level - 1);
}
