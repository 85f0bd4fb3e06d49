using System.Globalization;
using Milezo.Core.Box;
using Milezo.Core.Journal;

namespace Milezo.Core.Trees;

/// <summary>
/// Вывод скомпилированного дерева видов операций – аналог OutRules (AllFiles.cpp):
/// режимный список операций с отступами по уровням, счетами-разделами (@),
/// PRAGMA и MULTILINE, с фильтром по доступным веткам.
/// </summary>
public sealed class RulesOutliner
{
    private const char Indent = '\u0011';
    private const char Section = '\u0010';
    private const char Dot = '·';
    private const string PragmaSep = " ·";
    private const int CasRulPathLimit = 20;
    private const int AlfaListLimit = 20;

    private readonly IReadOnlyList<BranchRight> _branches;
    private readonly bool _all;
    private int _level;
    private readonly List<string> _lines = new();
    private readonly List<string?> _balloons = new(); // баллон строки rst/extrd (AllFiles::added[...])
    /// <summary>
    /// Indexed by level 1..20, holding the names along the current branch; index 0 is unused.
    /// </summary>
    private readonly string[] _path = new string[CasRulPathLimit + 1];
    /// <summary>
    /// The '@' account tokens already printed for the current node, so each is printed once per
    /// node.
    /// </summary>
    private readonly List<string> _alfaList = new(AlfaListLimit);

    private RulesOutliner(IReadOnlyList<BranchRight> branches, bool all = false)
    {
        _branches = branches;
        _all = all;
        for (int i = 0; i < _path.Length; i++) _path[i] = "";
    }

    /// <summary>OutRules (AllFiles.cpp). Для уровней 1..3 печатаются только ветки из списка
    /// прав (пустые level2/3 не сравниваются); если первая ветка – «ALL», фильтра нет.</summary>
    public static List<string> OutRules(CasTree tree, IReadOnlyList<BranchRight> branches)
    {
        var outliner = new RulesOutliner(branches);
        outliner.OutCas(tree.Root);
        return outliner._lines;
    }

    /// <summary>AllFiles::ExtractExtrd (FILE_cas.cpp): строки extrd в её порядке с баллонами
    /// строк rst/extrd; all=true – печать всего дерева без фильтра.</summary>
    public static List<(string Line, string? Balloon)> OutRulesToExtrd(
        CasTree tree, IReadOnlyList<BranchRight> branches, bool all)
    {
        var outliner = new RulesOutliner(branches, all);
        outliner.OutCas(tree.Root);
        // _lines and _balloons always grow together in Add, so index i pairs a line with its
        // balloon.
        var result = new List<(string, string?)>(outliner._lines.Count);
        for (int i = 0; i < outliner._lines.Count; i++)
        {
            result.Add((outliner._lines[i], outliner._balloons[i]));
        }

        return result;
    }

    private void Add(string line, string? balloon = null)
    {
        _lines.Add(line);
        _balloons.Add(balloon);
    }

    /// <summary>SelectRstFromBalloon (AllFiles.cpp): часть баллона от точки «·» до конца
    /// первой строки.</summary>
    public static string SelectRstFromBalloon(string s)
    {
        // For "Pay ·x\r\nmore" it returns "·x". Without a '·' it returns "", and with no '\r' it
        // runs to the end of the string.
        int i = s.IndexOf(Dot);
        if (i < 0) return "";
        int e = s.IndexOf('\r', i);
        return e < 0 ? s[i..] : s[i..e];
    }

    /// <summary>Последняя группа (FILE_cas.cpp LastCas): сама группа или узел, все дети
    /// которого – группы.</summary>
    internal static bool LastCas(CasNode c)
    {
        // A node with no children also qualifies.
        if (c.IsGroup) return true;
        foreach (var (_, child) in c.Children)
        {
            if (!child.IsGroup) return false;
        }

        return true;
    }

    private void OutCas(CasNode c)
    {
        _level++;
        // The header line gets "" as its balloon when the node has none, while section lines get
        // null.
        Add(IndentString(_level) + (c.Balloon != null ? c.Name + SelectRstFromBalloon(c.Balloon) : c.Name),
            c.Balloon ?? "");

        if (LastCas(c))
        {
            // Children are listed one level deeper than their parent's header.
            _level++;
            _alfaList.Clear();
            bool dollarUnprinted = true;
            // One "$" section line is added if any child uses the sum; otherwise a bare section
            // marker is added.
            foreach (var (_, child) in c.Children)
            {
                if ((child.GroupInfo?.OUsedSumma ?? false) && dollarUnprinted)
                {
                    Add(IndentString(_level) + Section + "$");
                    dollarUnprinted = false;
                    break;
                }
            }

            if (dollarUnprinted)
            {
                Add(IndentString(_level) + Section);
            }

            foreach (var (_, child) in c.Children)
            {
                CasGroupInfo info = child.GroupInfo
                                    ?? throw new InvalidOperationException(
                                        "Дерево видов операций не скомпилировано (CompileTree).");
                if (info.OHotKey)
                {
                    // Hot key entries are printed with two section marks and their full name.
                    Add(IndentString(_level) + Section + Section + child.Name);
                }
                else
                {
                    int pragmaCount = 0;
                    bool multilineUnprinted = true;
                    string debet = info.ODebet;
                    string credit = info.OCredit;
                    // Only '@' tokens produce lines, printed without the '@'. Non-'@' accounts add
                    // nothing.
                    if (debet.Length > 0 && debet[0] == '@' && !_alfaList.Contains(debet))
                    {
                        _alfaList.Add(debet);
                        debet = debet[1..];
                        string lineD = IndentString(_level) + Section + debet;
                        if (info.OPragma[pragmaCount] > 0)
                        {
                            lineD += PragmaSep + info.OPragma[pragmaCount].ToString(CultureInfo.InvariantCulture) + Dot;
                            pragmaCount++;
                        }

                        if (info.OMultiLine)
                        {
                            lineD += " multiline";
                            multilineUnprinted = false;
                        }

                        Add(lineD);
                    }

                    if (credit.Length > 0 && credit[0] == '@' && !_alfaList.Contains(credit))
                    {
                        _alfaList.Add(credit);
                        credit = credit[1..];
                        string lineK = IndentString(_level) + Section + credit;
                        if (info.OPragma[pragmaCount] > 0)
                        {
                            lineK += PragmaSep + info.OPragma[pragmaCount].ToString(CultureInfo.InvariantCulture) + Dot;
                        }

                        // "multiline" is printed once per entry, on whichever of its '@' lines
                        // comes first.
                        if (info.OMultiLine && multilineUnprinted)
                        {
                            lineK += " multiline";
                        }

                        Add(lineK);
                    }
                }
            }

            _level--;
        }
        else
        {
            foreach (var (_, child) in c.Children)
            {
                // An empty rights list leaves filtering on with nothing to match, so every child
                // at levels 1..3 is skipped.
                if (_level <= 3 && !_all
                    && (_branches.Count == 0 || !RupCompare.EqStrRup(_branches[0].Level1, "ALL")))
                {
                    // Lower levels were set by the enclosing calls. Clearing deeper slots keeps
                    // stale names from an earlier sibling out of the comparison.
                    for (int i = _level + 1; i <= CasRulPathLimit; i++) _path[i] = "";
                    _path[_level] = child.Name;
                    bool found = false;
                    foreach (var branch in _branches)
                    {
                        bool eq = true;
                        for (int l = 1; l <= _level; l++)
                        {
                            string branchLevel = l switch { 1 => branch.Level1, 2 => branch.Level2, _ => branch.Level3 };
                            // Level 1 must always match, but an empty level 2 or 3 accepts
                            // anything below. A right ("Sales", "", "") admits every node under
                            // the root's child "Sales".
                            if (l > 1 && branchLevel.Length == 0) break; // пустая строка level2/3 в rules – не сравнивается
                            if (!RupCompare.EqStrRup(branchLevel, _path[l]))
                            {
                                eq = false;
                                break;
                            }
                        }

                        if (eq)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found) continue;
                }

                OutCas(child);
            }
        }

        // Restores the depth so the parent's next sibling is processed at the right level.
        _level--;
    }

    private static string IndentString(int level)
        => new(Indent, level - 1);
}
