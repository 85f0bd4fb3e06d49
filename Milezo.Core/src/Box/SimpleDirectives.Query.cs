/*
 * Carries out the read-only directives U, J, T and F and holds the rights checks that the
 * data-changing directives also use. Each directive authenticates the caller and adds plain answer
 * lines to the list it is given. U and J also have variants for forms that put their lines into
 * extra parameters (uf.N, jf.N) rather than the answer. The journal is opened on first use with
 * JournalDatabase.Scan, and T and F compile the operation tree before reading it.
 */
using System.Globalization;
using System.Text;
using Milezo.Core.Accounting;
using Milezo.Core.CompUnit;
using Milezo.Core.Forms;
using Milezo.Core.Journal;
using Milezo.Core.Records;
using Milezo.Core.Trees;

namespace Milezo.Core.Box;

public sealed partial class SimpleDirectives
{
	// === U / J / T / F ===

	/// <summary>U: / U / U+: пользователи и месяцы либо права пользователей.</summary>
	void DirectiveU(string s, RequestHeader header, List<string> result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		// U: is answered before the null check, so an unknown user gets the no-right message, not
		// E-04.
		if (s == ":")
		{
			if (entry?.RightU == true)
				OutUsersAndMonths(result);
			else
				result.Add(NoURightColon);
			return;
		}

		if (entry == null)
		{
			result.Add(E04BadCommand);
			return;
		}

		if (entry.RightU)
			OutRights(result, s == "+");
		else
			OutUserRights(entry, result);
	}

	/// <summary>
	/// Ответ U:: список пользователей и число операций по месяцам.
	/// </summary>
	void OutUsersAndMonths(List<string> result)
	{
		result.Add("U:");
		foreach (var u in _rights.Users)
			result.Add(u.User);
		result.Add("");
		// The journal is opened here if no earlier directive has opened it.
		_journal ??= JournalDatabase.Scan(_workDirName, _date.Year);
		for (int m = 1; m <= 12; m++)
			result.Add((_storeFactsFlags[m - 1] ? FactMark : ' ') + _journal.OpsQns(m).ToString(CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// То же, что U:/U/U+, но в экстрапараметры. Возвращает число записанных строк.
	/// </summary>
	double OutRightsToExtrd(string mode)
	{
		var extrd = _balance?.Runtime?.Extrd;
		if (extrd == null)
			return 0;
		// Modes other than ":" go to the rights table; "+" includes passwords.
		if (mode != ":")
			return _rights.OutRightsToExtrd(extrd, withPswd: mode == "+");
		int counter = 0;
		// Lines are stored as uf.1, uf.2, ... and the returned value is the number of lines.
		void Put(string s) => extrd.Set("uf." + (++counter).ToString(CultureInfo.InvariantCulture), s, RafineRfz);
		Put("U:");
		foreach (var u in _rights.Users)
			Put(u.User);
		Put("");
		_journal ??= JournalDatabase.Scan(_workDirName, _date.Year);
		for (int m = 1; m <= 12; m++)
			Put((_storeFactsFlags[m - 1] ? FactMark : ' ') + _journal.OpsQns(m).ToString(CultureInfo.InvariantCulture));
		return counter;
	}

	void OutRights(List<string> result, bool withPswd)
	{
		result.Add(RightsFileHeader + RightsFileName);
		foreach (var u in _rights.Users)
		{
			result.Add(withPswd ? u.User + " " + u.Pswd : u.User + " ");
			// A branch line is printed only when the first branch has a level-1 name.
			if (u.Branches.Count > 0 && u.Branches[0].Level1.Length > 0)
			{
				var sb = new StringBuilder(" T ");
				foreach (var b in u.Branches)
				{
					sb.Append('·').Append(b.Level1);
					if (b.Level2.Length > 0) sb.Append('`').Append(b.Level2);
					if (b.Level3.Length > 0) sb.Append('`').Append(b.Level3);
				}
				sb.Append('·');
				result.Add(sb.ToString());
			}

			if (u.Forms.Count > 0)
				result.Add(" R " + string.Join("", u.Forms.Select(f => f + " ")));
			if (u.JournalUsers.Count > 0)
				result.Add(" J " + string.Join("", u.JournalUsers.Select(f => f + " ")));
			if (u.DeleteUsers.Count > 0)
				result.Add(" D " + string.Join("", u.DeleteUsers.Select(f => f + " ")));
			if (u.RightE)
				result.Add(" E");
			if (u.RightP)
				result.Add(u.PeriodSpec);
			if (u.RightU)
				result.Add(" U");
			result.Add("");
		}
	}

	/// <summary>
	/// Ответ для обычного пользователя.
	/// </summary>
	void OutUserRights(RightsEntry entry, List<string> result)
	{
		result.Add("Вы, " + entry.User + ", имеете такие пpава:");
		if (UserRightT(entry, "ALL", "", ""))
			result.Add("пpаво пользоваться всеми ветвями деpева видов опеpаций");
		else if (entry.Branches.Count > 0 && entry.Branches[0].Level1.Length > 0)
		{
			var sb = new StringBuilder("пpаво пользоваться ");
			sb.Append(entry.Branches.Count > 1 && entry.Branches[1].Level1.Length > 0 ? "ветвями: " : "ветвью ");
			for (int i = 0; i < entry.Branches.Count; i++)
			{
				if (i > 0)
					sb.Append(", ");
				var b = entry.Branches[i];
				sb.Append(b.Level1);
				if (b.Level2.Length > 0) sb.Append('`').Append(b.Level2);
				if (b.Level3.Length > 0) sb.Append('`').Append(b.Level3);
			}

			result.Add(sb.ToString());
		}

		if (UserRightR(entry, "ALL"))
			result.Add("пpаво выполнять все фоpмы");
		else if (entry.Forms.Count > 0)
			result.Add("пpаво запускать " + (entry.Forms.Count > 1 ? "фоpмы: " : "фоpму ") + string.Join(", ", entry.Forms));
		result.Add(entry.RightE
			? "пpаво использовать все функции языка фоpм в диpективе E"
			: "пpаво использовать диpективу E без основных функций языка фоpм");
		if (entry.RightP)
		{
			result.Add("пpаво вводить и удалять опеpации в ");
			for (int m = 1; m <= _trueMonth; m++)
				if (UserRightP(entry, m))
					result.Add(RusMonthI[m]);
		}

		if (UserRightUserList(entry, entry.User, entry.JournalUsers, "ALL"))
			result.Add("пpаво видеть опеpации всех пользователей");
		else if (entry.JournalUsers.Count > 0)
			result.Add("пpаво видеть опеpации " + (entry.JournalUsers.Count > 1 ? "пользователей: " : "пользователя ") +
				string.Join(", ", entry.JournalUsers));
		if (UserRightUserList(entry, entry.User, entry.DeleteUsers, "ALL"))
			result.Add("пpаво удалять опеpации всех пользователей");
		else if (entry.DeleteUsers.Count > 0)
			result.Add("пpаво удалять опеpации " + (entry.DeleteUsers.Count > 1 ? "пользователей: " : "пользователя ") +
				string.Join(", ", entry.DeleteUsers));
	}

	/// <summary>
	/// Право вводить операции по ветви b1`b2`b3.
	/// </summary>
	static bool UserRightT(RightsEntry entry, string b1, string b2, string b3)
	{
		// ALL as the first branch grants every branch. Otherwise a branch with no level 2 grants
		// its whole level-1 subtree, and one with level 2 needs it equal and level 3 empty or
		// equal. Example: Sales`East allows Sales`East`X but not Sales`West.
		if (entry.Branches.Count > 0 && entry.Branches[0].Level1 == "ALL")
			return true;
		foreach (var b in entry.Branches)
			if (b.Level1 == b1)
			{
				if (b.Level2.Length == 0)
					return true;
				if (b.Level2 == b2 && (b.Level3.Length == 0 || b.Level3 == b3))
					return true;
			}

		return false;
	}

	static bool UserRightR(RightsEntry entry, string s)
	{
		foreach (var f in entry.Forms)
			if (f == "ALL" || f == s)
				return true;
		return false;
	}

	static bool UserRightUserList(RightsEntry entry, string user, List<string> list, string s)
	{
		// A user always passes for their own name; otherwise the list must contain ALL or s, so s
		// = "ALL" asks whether the list grants everyone.
		if (user == s)
			return true;
		foreach (var u in list)
			if (u == "ALL" || u == s)
				return true;
		return false;
	}

	static bool UserRightP(RightsEntry entry, int month)
	{
		// Month 0 asks for the P right itself; months 1..12 are looked up in PeriodMonths, and a
		// missing table grants nothing.
		if (month == 0)
			return entry.RightP;
		return entry.PeriodMonths != null && entry.PeriodMonths[month - 1];
	}

	/// <summary>J: выборка операций из журнала.</summary>
	void DirectiveJ(string s, RequestHeader header, List<string> result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			result.Add(E04BadCommand);
			return;
		}

		_journal ??= JournalDatabase.Scan(_workDirName, _date.Year);
		var journal = new JournalDirective(_journal, _date, _rights, _casTree, header);
		result.AddRange(journal.Run(s, entry));
	}

	/// <summary>
	/// Выборка J для форм: строки ответа кладутся в экстрапараметры jf.N, возвращается первая строка.
	/// </summary>
	string JournalQueryForForms(string s, RequestHeader header, RightsEntry entry)
	{
		// Any exception gives the answer "I/O error", and so does a query that returns no lines.
		try
		{
			_journal ??= JournalDatabase.Scan(_workDirName, _date.Year);
			var journal = new JournalDirective(_journal, _date, _rights, _casTree, header);
			var lines = journal.Run(s, entry);
			var extrd = _balance?.Runtime?.Extrd;
			int counter = 0;
			foreach (var line in lines)
				extrd?.Set("jf." + (++counter).ToString(CultureInfo.InvariantCulture), line, RafineRfz);
			// jf.N carries the line count as its number.
			extrd?.Set("jf.N", "", counter);
			return counter > 0 ? lines[0] : "I/O error";
		}
		catch (Exception)
		{
			return "I/O error";
		}
	}

	/// <summary>T: дерево видов операций по ветвям пользователя.</summary>
	void DirectiveT(RequestHeader header, List<string> result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			result.Add(E04BadCommand);
			return;
		}

		// The tree must be compiled before its branches can be listed.
		EnsureTreeCompiled();
		result.AddRange(RulesOutliner.OutRules(_casTree!, entry.Branches));
	}

	/// <summary>F: список форм, доступных пользователю (F+ — подробно).</summary>
	void DirectiveF(string s, RequestHeader header, List<string> result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			result.Add(E04BadCommand);
			return;
		}

		result.Add(UserRightR(entry, "ALL") ? AllForms : UserForms + entry.User);
		EnsureTreeCompiled();
		EnsureFormBody();
		if (s == "+")
		{
			EnsureBalance();
			// F+ needs a built balance and the forms' dependencies, so it may start a full
			// rebuild.
			_formRunner ??= new FormRunner(_workDirName, _accounts, BoxDirPath);
			_formRunner.Accounting = _balance?.Runtime;
			_formRunner.EnsureDepends(_formBody!);
			result.AddRange(FormBody.OutBody(_formBody!, fn => UserRightR(entry, fn), withDepends: true));
		}
		else
			result.AddRange(FormBody.OutBody(_formBody!, fn => UserRightR(entry, fn), withDepends: false));
	}

	void EnsureFormBody()
	{
		EnsureTreeCompiled();
		// The form list is built once, after the tree is compiled, from its coefficient file
		// names.
		_formBody ??= FormBody.Build(_workDirName, _casTree!, _compiledTree!.FileCoefficientNames);
	}

	/// <summary>Построить список форм на старте сервера.</summary>
	public void BuildFormBodyAtStartup() => EnsureFormBody();
}
