/*
 * Carries out the directives that change data: O enters or edits a journal operation, D deletes
 * operations by key or a whole bracketed group, A creates or edits an account, K removes a leaf
 * account, and P marks months for recalculation. Each directive first authenticates the caller,
 * then reads its text token by token with FscanEx and checks dates, keys and rights. Only after
 * those checks does it touch the journal, through the JournalModifier from EnsureModifier, or the
 * account tree. A successful change ends with InvalidateBalance for the affected month, which
 * marks that month and all later ones stale, and with UpdateUpti, which also drops cached form
 * answers. The _onlySame fields carry state from one O call to the next, so every operation
 * between a "{" operation and a "}" operation gets the same date.
 */
using System.Text;
using Milezo.Core.Accounting;
using Milezo.Core.Journal;
using Milezo.Core.Records;
using Milezo.Core.Trees;

namespace Milezo.Core.Box;

/// <summary>
/// Директивы операций (O/D/P), плана счетов (A/K) и отметки обновления.
/// </summary>
public sealed partial class SimpleDirectives
{
	/// <summary>
	/// O directive: reads qualifiers (MC=month, DC=day, PD=position in the day, a bare number as
	/// the sum, or KEY=existing key), then the operation path, and either replaces an existing
	/// operation (KEY) or appends a new one. On success TrailingFragment holds the month letter and
	/// the unique key; on failure either an error line is added or TrailingFragment holds the
	/// error.
	/// </summary>
	void DirectiveO(string s, RequestHeader header, DispatchResult result)
	{
		var lines = result.Lines;
		// Authenticate returns a 1-based index into Users, and 0 or less when the name/password
		// pair fails; every directive here opens with this pattern and answers E-04 for an unknown
		// user.
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			lines.Add(E04BadCommand);
			return;
		}

		var modifier = EnsureModifier();
		// Defaults are the server's current month and day, so an O with no MC/DC goes to today; MC
		// and DC overwrite them.
		int mo = _trueMonth;
		// The record starts as a zeroed buffer of DocRecord.Size bytes, so every field not set
		// below stays zero or empty.
		DocRecord dbuf = new(new byte[DocRecord.Size]);
		dbuf.Day = (sbyte)_date.TrueDay;
		// foundNotKey notes that a date or position qualifier was seen, so a later KEY is refused;
		// hasKey makes any qualifier after KEY fail with E-10.
		bool hasMC = false, hasDC = false, hasKey = false, foundNotKey = false;
		string key = "";
		var fs = new FscanEx(s);
		bool endCommentLine = false;
		while (true)
		{
			if (fs.Sym == "MC")
			{
				if (hasKey)
				{
					lines.Add(E10KeyMix);
					return;
				}

				foundNotKey = true;
				fs.Next();
				if (fs.Error)
				{
					lines.Add(E10BadO);
					return;
				}

				fs.Symbol("=");
				if (fs.Error || !fs.IsNumber)
				{
					lines.Add(E10BadO);
					return;
				}

				// The month is rounded and must lie in 1..12 and not after _trueMonth, so
				// operations only go to the current or an earlier month of the year.
				mo = (int)PasOps.Round(fs.Val);
				if (mo < 1 || mo > 12)
				{
					lines.Add(E70MonthRange);
					return;
				}

				if (mo > _trueMonth)
				{
					lines.Add(E70FutureMonth);
					return;
				}

				// If DC came first it was only checked against 31; now that the month is known the
				// real month length applies. Example: DC=31 followed by MC=4 fails here.
				if (hasDC && dbuf.Day > ServerDateContext.MonthLen(mo, _date.Year))
				{
					lines.Add(E70DayOverMonth);
					return;
				}

				hasMC = true;
				fs.Next();
			}
			else if (fs.Sym == "DC")
			{
				if (hasKey)
				{
					lines.Add(E10KeyMix);
					return;
				}

				foundNotKey = true;
				fs.Next();
				if (fs.Error)
				{
					lines.Add(E10BadO);
					return;
				}

				fs.Symbol("=");
				if (fs.Error || !fs.IsNumber)
				{
					lines.Add(E10BadO);
					return;
				}

				dbuf.Day = (sbyte)PasOps.Round(fs.Val);
				hasDC = true;
				if (dbuf.Day < 1)
				{
					lines.Add(E70DayUnder1);
					return;
				}

				// With the month already known the day is checked against its real length; without
				// MC only the bound of 31 applies, and the MC branch repeats the check if MC
				// follows.
				if (hasMC)
				{
					if (dbuf.Day > ServerDateContext.MonthLen(mo, _date.Year))
					{
						lines.Add(E70DayOverMonth);
						return;
					}
				}
				else if (dbuf.Day > 31)
				{
					lines.Add(E70DayOver31);
					return;
				}

				fs.Next();
			}
			else if (fs.Sym == "PD")
			{
				if (hasKey)
				{
					lines.Add(E10KeyMix);
					return;
				}
				foundNotKey = true;
				fs.Next();
				if (fs.Error) { lines.Add(E10BadO); return; }
				fs.Symbol("="); if (fs.Error || !fs.IsNumber) { lines.Add(E10BadO); return; }
				// PD sets the operation's position within its day; its value is not range checked.
				dbuf.PosInDay = (sbyte)PasOps.Round(fs.Val);
				fs.Next();
			}
			else if (fs.IsNumber)
			{
				// Any bare number before the path becomes the sum; a later number replaces an
				// earlier one.
				dbuf.Sum = fs.Val;
				fs.Next();
			}
			else if (fs.Sym == "KEY")
			{
				// KEY must be the first and only qualifier, because its date comes from the stored
				// operation; KEY after MC/DC/PD or a second KEY gives E-10.
				if (hasKey || foundNotKey)
				{
					lines.Add(E10KeyMix);
					return;
				}

				hasKey = true;
				if (fs.Eol)
				{
					lines.Add(E10BadO);
					return;
				}

				fs.Next();
				if (fs.Sym != "=" || fs.Eol)
				{
					lines.Add(E10BadO);
					return;
				}

				fs.Next();
				if (!fs.IsIdent)
				{
					// Key errors go to TrailingFragment, while syntax errors above go to Lines.
					result.TrailingFragment = E17BadKey;
					return;
				}

				if (!IsValidKey(fs.Sym))
				{
					result.TrailingFragment = E18BadKey + fs.Sym;
					return;
				}

				key = fs.Sym;
				fs.Next();
			}
			else
			{
				// Inside a group opened by a "{" operation each following operation must have the
				// group's month and day; otherwise all output so far is dropped and one E-60 line
				// is returned.
				if (_onlySameFlag && (_onlySameMc != mo || _onlySameDc != dbuf.Day))
				{
					result.ClearOutput();
					lines.Add("E-60: опеpация не введена: E-70: ошибка даты операции в группе");
					return;
				}

				// Путь по дереву видов операций: не более 12 элементов.
				for (int i = 1; i <= 12; i++)
				{
					// Each path element is one token that must start with character 183; i is the
					// slot number 1..12 in the record's path array, and a path with more than 12
					// elements stops after the twelfth.
					if (fs.Eol)
						break;
					if (fs.Sym.Length == 0 || fs.Sym[0] != 183)
					{
						lines.Add(E10BadO);
						return;
					}

					// A lone "··" opens a question element: two quoted tokens follow, a short name
					// stored with a leading "?" and a value stored in V. A second "··" instead
					// ends the path, and the quoted token after it becomes the comment.
					if (fs.Sym == "··")
					{
						fs.Next();
						if (fs.Sym == "··")
						{
							fs.Next();
							if (!IsQuoted(fs.Sym))
							{
								lines.Add(E10BadO);
								return;
							}

							dbuf.Comment = Unquote(fs.Sym);
							endCommentLine = true;
							break;
						}

						if (!IsQuoted(fs.Sym))
						{
							lines.Add(E10BadO);
							return;
						}

						// Slots are read with GetCas, filled, and stored back with SetCas; every
						// path element follows this round trip.
						var slot = dbuf.GetCas(i);
						slot.ShortName = "?" + Unquote(fs.Sym);
						fs.Next();
						if (!IsQuoted(fs.Sym))
						{
							lines.Add(E10BadO);
							return;
						}

						slot.V = Unquote(fs.Sym);
						dbuf.SetCas(i, slot);
					}
					else
					{
						// An ordinary element must also end with character 183; Unquote then drops
						// its first and last character, leaving the element name.
						string su = fs.Sym;
						if (su[su.Length - 1] != 183)
						{
							lines.Add(E10BadO);
							return;
						}

						var slot = dbuf.GetCas(i);
						slot.S = Unquote(fs.Sym);
						dbuf.SetCas(i, slot);
					}

					// Move to the next token; the path loop ends at end of line or after 12
					// elements.
					fs.Next();
				}
			}

			// The outer loop ends at end of line, or right after a comment, which is always the
			// last item on the line.
			if (endCommentLine || fs.Eol)
				break;
		}

		// A first element "{" opens a date-locked group with the date just read, and "}" closes
		// it. The "{" operation itself passes the group check because the flag is set only here,
		// after parsing.
		if (RupCompare.EqStrRup(dbuf.GetCas(1).S, "{"))
		{
			_onlySameFlag = true;
			_onlySameMc = mo;
			_onlySameDc = dbuf.Day;
		}
		if (RupCompare.EqStrRup(dbuf.GetCas(1).S, "}"))
			_onlySameFlag = false;

		// With KEY the parsed record replaces the stored one; EditOperation makes its date and
		// rights checks against the stored operation, not against dbuf.
		if (hasKey)
		{
			EditOperation(entry, header, modifier, key, dbuf, result);
			return;
		}

		// Dates are compared as day + 100 * month, e.g. 15 March is 315; any date other than today
		// needs the P right for that month.
		if (dbuf.Day + 100 * mo != _date.TrueDay + 100 * _trueMonth && !UserRightP(entry, mo))
		{
			result.TrailingFragment = E03NoRightMonth + RusMonths.R[mo];
			return;
		}

		// ValidateOpPath can rewrite account-reference slots, and the empty and branch checks that
		// follow read the rewritten slots.
		if (!ValidateOpPath(dbuf, result))
			return;
		// An operation whose first path element is empty is refused.
		if (dbuf.GetCas(1).S == "")
		{
			lines.Add(E50EmptyOp);
			return;
		}

		if (!WriteBranchRightError(entry, dbuf, result))
			return;

		// dfn packs the caller's full-accuracy and comma display modes into the stored record.
		byte dfn = JournalModifier.DfnFun(header.FullAccuracyMode, header.CommaNumbersMode);
		// The first AddOpToFile call passes false; only when it returns true does the code go on
		// to the fast path or to the call with true, whose failure is reported as E-08.
		if (modifier.AddOpToFile(mo, dbuf, false, header.User, dfn))
		{
			if (TryFastPathAppend(modifier, mo, dbuf, header, dfn, result))
				return;
			if (!modifier.AddOpToFile(mo, dbuf, true, header.User, dfn))
			{
				lines.Add(E08AddFailed2);
				return;
			}
		}

		// Success answer: the month letter ((char)(64 + mo), 'A' for month 1, so month 3 gives
		// 'C') followed by the modifier's current unique key and a space.
		result.TrailingFragment = ((char)(64 + mo)) + modifier.CurrentUnikey + " ";
		// The month's operation count goes up by one, and this month and all later months are
		// marked stale.
		_journal!.AdjustOpsQns(mo, 1);
		InvalidateBalance(mo);
		UpdateUpti();
	}

	/// <summary>
	/// Быстрое добавление операции текущего месяца при готовом балансе: операция сразу
	/// обсчитывается, и полная пересборка не нужна. false — быстрый путь неприменим.
	/// </summary>
	bool TryFastPathAppend(JournalModifier modifier, int mo, DocRecord dbuf, RequestHeader header, byte dfn, DispatchResult result)
	{
		// The fast path needs a built, consistent balance that is not already stale, recalculation
		// not switched off by P -, and the current month with its balance flag still set.
		if (_balance == null || !_balance.DsOk || _balanceDirty || _noPastEvalMode)
			return false;
		if (mo != _trueMonth || !_balanceFlags[mo])
			return false;
		// Group bracket operations always take the normal path.
		if (RupCompare.EqStrRup(dbuf.GetCas(1).S, "{") || RupCompare.EqStrRup(dbuf.GetCas(1).S, "}"))
			return false;
		// The operation is evaluated against the live balance before it is written. On error the
		// balance is marked stale, all output is replaced by E-60 with the engine's text, and true
		// is returned, so DirectiveO writes nothing.
		string? err = _balance.EvalAppendedOperation(dbuf, mo);
		if (err != null)
		{
			InvalidateBalance(mo);
			result.ClearOutput();
			result.Lines.Add("E-60: опеpация не введена: " + err);
			return true;
		}
		// Returning true here too keeps DirectiveO from trying the write a second time.
		if (!modifier.AddOpToFile(mo, dbuf, true, header.User, dfn))
		{
			result.Lines.Add(E08AddFailed2);
			return true;
		}
		result.TrailingFragment = ((char)(64 + mo)) + modifier.CurrentUnikey + " ";
		_journal!.AdjustOpsQns(mo, 1);
		// InvalidateBalance is not called: the balance already includes the operation evaluated
		// above.
		UpdateUpti();
		return true;
	}

	/// <summary>
	/// Replaces the stored operation named by fullKey (month letter plus unique key) with dbuf. The
	/// key must resolve, the stored record must carry the same key and must not be a group bracket,
	/// and the caller needs modify and month rights; day and position are kept from the stored
	/// record.
	/// </summary>
	void EditOperation(RightsEntry entry, RequestHeader header, JournalModifier modifier, string fullKey, DocRecord dbuf, DispatchResult result)
	{
		var lines = result.Lines;
		// The first character gives the month: 'A' is 1, 'L' is 12; IsValidKey only lets A..L
		// through.
		int moForYear = fullKey[0] - 64;
		string keyWithoutMonth = fullKey.Substring(1);
		// Unikeys.Find gives a 1-based position; 0 becomes -1 here and means the key is unknown.
		long pos = _journal!.Unikeys.Find(keyWithoutMonth) - 1;
		if (pos == -1)
		{
			result.TrailingFragment = E25NoOp + (char)(moForYear + 64) + keyWithoutMonth;
			return;
		}

		string file = JournalDatabase.Sym(_date.Year, moForYear);
		if (!File.Exists(_workDirName + file))
		{
			result.TrailingFragment = E25NoOp + (char)(moForYear + 64) + keyWithoutMonth;
			return;
		}

		// A record that cannot be read is replaced by a zeroed one, and the checks below run on
		// that.
		DocRecord d0 = modifier.ReadDoc0OrNull(moForYear, pos) ?? new DocRecord(new byte[DocRecord.Size]);

		// The key stamped in the stored comment must equal the requested key, so an index entry
		// that points at another operation gives E-25.
		if (UnikeyStamp.SelectUniKey_(d0.Comment, out _) != keyWithoutMonth)
		{
			result.TrailingFragment = E25NoOp + (char)(moForYear + 64) + keyWithoutMonth;
			return;
		}

		if (RupCompare.EqStrRup(d0.GetCas(1).S, "{") || RupCompare.EqStrRup(d0.GetCas(1).S, "}"))
		{
			result.TrailingFragment = E45EditGroup;
			return;
		}

		// Modify right: the caller's own operations, or authors listed in DeleteUsers, or ALL.
		string user = UnikeyStamp.SelectUserFromComment(d0.Comment);
		if (!UserRightUserList(entry, entry.User, entry.DeleteUsers, user))
		{
			result.TrailingFragment = E03NoRightModify + user;
			return;
		}

		// The month right is checked against the stored day and month.
		if (d0.Day + 100 * moForYear != _date.TrueDay + 100 * _trueMonth && !UserRightP(entry, moForYear))
		{
			result.TrailingFragment = E03NoRightMonth + RusMonths.R[moForYear];
			return;
		}

		if (dbuf.GetCas(1).S == "")
		{
			lines.Add(E50EmptyOp);
			return;
		}

		// Branch and path checks run on the new content; after them date, position and DFN are
		// set, and the comment is restamped with the full key and the editing user before the
		// write.
		if (!WriteBranchRightError(entry, dbuf, result))
			return;
		if (!ValidateOpPath(dbuf, result))
			return;
		dbuf.Day = d0.Day;
		dbuf.PosInDay = d0.PosInDay;
		dbuf.DFN = JournalModifier.DfnFun(header.FullAccuracyMode, header.CommaNumbersMode);
		dbuf.Comment = modifier.ReStamp(dbuf.Comment, ((char)(moForYear + 64)) + keyWithoutMonth, header.User);
		modifier.WriteDoc(moForYear, pos, dbuf);
		// RemakeGroupMembers follows every write at a position, here and in both delete paths.
		modifier.RemakeGroupMembers(moForYear, pos);
		InvalidateBalance(moForYear);
		UpdateUpti();
		result.TrailingFragment = ((char)(moForYear + 64)) + keyWithoutMonth;
	}

	/// <summary>
	/// Checks the caller may use the branch given by the first three path elements; a refusal names
	/// it as b1`b2`b3 with empty levels left out.
	/// </summary>
	bool WriteBranchRightError(RightsEntry entry, DocRecord dbuf, DispatchResult result)
	{
		string b1 = dbuf.GetCas(1).S, b2 = dbuf.GetCas(2).S, b3 = dbuf.GetCas(3).S;
		if (!UserRightT(entry, b1, b2, b3))
		{
			result.TrailingFragment = E03NoRightBranch + b1 + (b2.Length > 0 ? "`" + b2 : "") + (b3.Length > 0 ? "`" + b3 : "");
			return false;
		}

		return true;
	}

	/// <summary>
	/// Проверка пути операции по дереву видов операций; ссылки на счета (■код) раскрываются.
	/// </summary>
	bool ValidateOpPath(DocRecord dbuf, DispatchResult result)
	{
		// Walks down from the root: each non-empty slot must match a child of the current node,
		// and cas moves one level per matched slot; the walk stops at the first empty slot.
		var cas = _casTree!.Root;
		for (int i = 1; i <= 12; i++)
		{
			var slot = dbuf.GetCas(i);
			string s = slot.S;
			if (s == "")
				break;
			// A slot starting with ■ refers to an account: the first word after it is the code,
			// and the slot becomes a NUL character, the code, a space and the account's second
			// name with space runs collapsed. Example: "■62 x" becomes NUL + "62 " + that name.
			if (s[0] == '\u25A0')
			{
				string code = SelectFirstWord(s.Substring(1));
				var acnt = _accounts?.Find(code);
				if (acnt == null)
				{
					result.Lines.Add("E-28: " + E28NoAcnt + code);
					return false;
				}

				slot.S = "\0" + code + " " + WithOutSpaces(acnt.Record.GetRest().Name2);
				dbuf.SetCas(i, slot);
				s = slot.S;
			}

			// Slots starting with NUL, such as expanded account references, are not matched
			// against the tree and do not move cas.
			if (s[0] == 0)
				continue;
			// For a question slot, X takes the kind and name letters of the current node's first
			// child only, because of the break.
			if (s[0] == '?')
			{
				foreach (var (_, node) in cas.Children)
				{
					var (a, b) = QuestionVarsOf(node.Name);
					slot.X = new string(new[] { a, b });
					dbuf.SetCas(i, slot);
					break;
				}
			}

			// On a mismatch the error text is prefixed with E-06 and validation stops.
			if (!ChCasValidate(ref cas, slot, out string? error))
			{
				result.Lines.Add("E-06: " + error);
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Переход по дереву видов операций к потомку, отвечающему элементу пути.
	/// </summary>
	bool ChCasValidate(ref CasNode cas, StrTypeR slot, out string? error)
	{
		// Once a group node is reached, every later element is accepted without matching.
		error = null;
		var node = cas;
		if (node.IsGroup)
			return true;
		string s = slot.S;
		switch (s[0])
		{
			case '<':
			case '>':
				// Elements starting with < or > match a child with the same first character by up
				// to six characters after it, skipping one space after the sign; both must be at
				// least six long. Example: ">ABCDEFG" matches "> ABCDEFX", since both give
				// "ABCDEF".
				if (s.Length >= 6)
				{
					foreach (var (_, child) in node.Children)
					{
						string name = child.Name;
						if (name.Length > 0 && name[0] == s[0] && name.Length >= 6)
						{
							int si = s.Length > 1 && s[1] == ' ' ? 2 : 1;
							int ni = name.Length > 1 && name[1] == ' ' ? 2 : 1;
							if (string.CompareOrdinal(s.Substring(si, Math.Min(6, s.Length - si)), name.Substring(ni, Math.Min(6, name.Length - ni))) == 0)
							{
								cas = child;
								return true;
							}
						}
					}
				}

				break;
			case '?':
				// Every child of a node holding a question element must itself start with "?"; the
				// first that does not ends the search with an error. A match needs the same short
				// name under EqStrRup and the kind and name letters stored in X.
				foreach (var (_, child) in node.Children)
				{
					if (!child.Name.StartsWith('?'))
					{
						error = BadOpKind;
						return false;
					}

					var (kind, name) = QuestionVarsOf(child.Name);
					if (RupCompare.EqStrRup(QuestionNameOf(child.Name), slot.ShortName) && kind == slot.X[0] && name == slot.X[1])
					{
						cas = child;
						return true;
					}
				}

				break;
			// # elements and all others need a whole-name match with EqStrRup; only the argument
			// order differs.
			case '#':
				foreach (var (_, child) in node.Children)
				{
					if (RupCompare.EqStrRup(s, child.Name))
					{
						cas = child;
						return true;
					}
				}

				break;
			default:
				foreach (var (_, child) in node.Children)
				{
					if (RupCompare.EqStrRup(child.Name, s))
					{
						cas = child;
						return true;
					}
				}

				break;
		}

		// No child matched; the caller adds the E-06 prefix.
		error = BadOpKind;
		return false;
	}

	/// <summary>
	/// По обозначению листа по шаблону "?&lt;kind&gt;&lt;name&gt;" достаем kind и name.
	/// </summary>
	static (char kind, char name) QuestionVarsOf(string s)
	{
		// Skips spaces after the first character, takes a Latin letter as the kind (upper-cased),
		// then a letter, digit or space as the name; a space or a missing name gives '?', anything
		// else gives two spaces. Example: "?ab rest" gives ('A','B'); "?a" gives ('A','?').
		char kind = ' ', name = ' ';
		int index = 1;
		while (index < s.Length && s[index] == ' ')
			index++;
		char ch = index < s.Length ? s[index] : (char)0;
		if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'))
			kind = MilezoAscii.UpCase(s[index]);
		else
			return (' ', ' ');
		index++;
		if (index >= s.Length)
			return (kind, '?');
		ch = s[index];
		if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == ' ')
		{
			name = MilezoAscii.UpCase(ch);
			if (ch != ' ')
				index++;
		}
		else
			return (' ', ' ');
		if (name == ' ')
			name = '?';
		return (kind, name);
	}

	static string QuestionNameOf(string s)
	{
		// Returns "?" plus the text after the kind letter, an optional name character and one
		// required space; any other shape gives just "?". Example: "?ab Rent" gives "?Rent", and
		// "?a Rent" also gives "?Rent".
		int k = 1;
		while (k < s.Length && s[k] == ' ')
			k++;
		if (k >= s.Length)
			return "?";
		k++;
		if (k >= s.Length)
			return "?";
		char c = s[k];
		if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
		{
			if (c != ' ')
				k++;
		}
		else if (c != ' ')
			return "?";
		if (k >= s.Length)
			return "?";
		if (s[k] != ' ')
			return "?";
		return "?" + s.Substring(k + 1);
	}

	/// <summary>
	/// Первое слово строки (до пробела); пустая строка, если строка начинается с пробела.
	/// </summary>
	static string SelectFirstWord(string s1)
	{
		// Returns the text up to the first space; an empty string also gives an empty result.
		if (IsEmpty(s1.Length > 0 ? s1.Substring(0, 1) : ""))
			return "";
		int i = 0;
		while (i < s1.Length && s1[i] != ' ')
			i++;
		return s1.Substring(0, i);
	}

	static string WithOutSpaces(string s)
	{
		// Copies s up to the first '@', keeping one space for each run of spaces and dropping a
		// trailing one; an empty result becomes a single space. Example: "Cash  in @x" gives "Cash
		// in".
		var sb = new StringBuilder();
		int i = 0;
		while (i < s.Length)
		{
			char c = s[i];
			if (c == '@')
				break;
			sb.Append(c);
			if (c == ' ')
			{
				i++;
				while (i < s.Length)
				{
					c = s[i];
					if (c == '@')
						break;
					if (c != ' ')
					{
						sb.Append(c);
						break;
					}

					i++;
				}

				if (c == '@')
					break;
			}

			i++;
		}

		string res = sb.ToString();
		if (res == "")
			res = " ";
		if (res[res.Length - 1] == ' ')
			res = res.Substring(0, res.Length - 1);
		if (res == "")
			res = " ";
		return res;
	}

	static bool IsValidKey(string sym)
	{
		// A key is exactly 8 characters: a month letter A..L, three capital letters, one character
		// in the range '-'..'9', and three digits. Example: "CABC-123" passes; the text after the
		// month letter is what Unikeys stores.
		if (sym.Length != 8)
			return false;
		if (sym[0] < 'A' || sym[0] > 'L')
			return false;
		if (sym[4] < '-' || sym[4] > '9')
			return false;
		if (sym[1] < 'A' || sym[1] > 'Z')
			return false;
		if (sym[2] < 'A' || sym[2] > 'Z')
			return false;
		if (sym[3] < 'A' || sym[3] > 'Z')
			return false;
		if (sym[5] < '0' || sym[5] > '9')
			return false;
		if (sym[6] < '0' || sym[6] > '9')
			return false;
		if (sym[7] < '0' || sym[7] > '9')
			return false;
		return true;
	}

	static string StripStr(string s)
	{
		// Removes trailing spaces only.
		int last = s.Length;
		while (last > 0 && s[last - 1] == ' ')
			last--;
		return s.Substring(0, last);
	}

	static bool IsQuoted(string sym) => sym.Length >= 2 && sym[0] == '·' && sym[sym.Length - 1] == '·';

	static string Unquote(string sym) => sym[1..^1];

	/// <summary>
	/// D deletes operations: a list of keys from one month, or a group range when the text starts
	/// with "{". Each record is overwritten in place with a "null" operation and its key freed; the
	/// file keeps its size.
	/// </summary>
	void DirectiveD(string s, RequestHeader header, DispatchResult result)
	{
		var lines = result.Lines;
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			lines.Add(E04BadCommand);
			return;
		}

		var modifier = EnsureModifier();
		var fs = new FscanEx(s);
		if (fs.Sym == "{")
		{
			DeleteGroup(entry, modifier, fs, result);
			return;
		}

		// Keys are read until end of line and each must pass IsValidKey; the first bad token ends
		// the directive without changes.
		var keys = new List<string>();
		while (true)
		{
			if (!fs.IsIdent)
			{
				result.TrailingFragment = E17KeyList;
				return;
			}

			if (!IsValidKey(fs.Sym))
			{
				result.TrailingFragment = E18BadKey + fs.Sym;
				return;
			}

			keys.Add(fs.Sym);
			// Eol is tested after the symbol is taken, so the last token on the line is still
			// added.
			if (fs.Eol)
				break;
			fs.Next();
		}

		if (keys.Count == 0)
			return;
		// All keys must share the month letter, e.g. "CABC-123 CABD-124" both belong to month 3.
		int mo = keys[0][0] - 65 + 1;
		for (int i = 1; i < keys.Count; i++)
			if (keys[i][0] - 65 + 1 != mo)
			{
				result.TrailingFragment = E19Months;
				return;
			}

		for (int i = 0; i < keys.Count; i++)
			for (int j = i + 1; j < keys.Count; j++)
				if (keys[i] == keys[j])
				{
					result.TrailingFragment = E20KeyTwice + keys[i] + E20KeyTwice2;
					return;
				}

		string file = JournalDatabase.Sym(_date.Year, mo);
		if (!File.Exists(_workDirName + file))
		{
			result.TrailingFragment = E05NoFile + file;
			return;
		}

		// All positions are resolved before anything is written, so an unknown key fails the whole
		// directive with nothing changed.
		var positions = new long[keys.Count];
		for (int i = 0; i < keys.Count; i++)
		{
			positions[i] = _journal!.Unikeys.Find(keys[i].Substring(1)) - 1;
			if (positions[i] == -1)
			{
				result.TrailingFragment = E25NoOp + keys[i];
				return;
			}
		}

		int minDay = 31;
		DocRecord d0 = new(new byte[DocRecord.Size]);
		// Every record is read and checked (not a group bracket, stamped key matches, delete right
		// over its author, month right) before the first write.
		for (int i = 0; i < keys.Count; i++)
		{
			var dd = modifier.ReadDoc0OrNull(mo, positions[i]);
			if (dd == null)
			{
				result.TrailingFragment = E23Read;
				return;
			}

			d0 = dd;
			if (RupCompare.EqStrRup(d0.GetCas(1).S, "{") || RupCompare.EqStrRup(d0.GetCas(1).S, "}"))
			{
				result.TrailingFragment = E45DeleteGroup;
				return;
			}

			if (d0.Day < minDay)
				minDay = d0.Day;
			string k = UnikeyStamp.SelectUniKey_(d0.Comment, out _);
			// The index entry must point at a record whose stamped key matches; otherwise E-89
			// shows both keys between bars.
			if ((char)(64 + mo) + k != keys[i])
			{
				result.TrailingFragment = E89Index + ((char)(64 + mo)) + k + "| <> |" + keys[i] + "|";
				return;
			}

			string user = UnikeyStamp.SelectUserFromComment(d0.Comment);
			if (!UserRightUserList(entry, entry.User, entry.DeleteUsers, user))
			{
				result.TrailingFragment = E03NoRightDelete + user;
				return;
			}

			if (d0.Day + 100 * mo != _date.TrueDay + 100 * _trueMonth && !UserRightP(entry, mo))
			{
				result.TrailingFragment = E03NoRightMonth + RusMonths.R[mo];
				return;
			}
		}

		// The blank record is the last one read, with sum, comment and second element cleared and
		// the first element set to "null"; this one buffer is written at every position.
		d0.Sum = 0;
		d0.AssignComment("");
		d0.AssignCasString(1, "null");
		d0.AssignCasString(2, "");
		for (int i = 0; i < keys.Count; i++)
		{
			modifier.WriteDoc(mo, positions[i], d0);
			// The key is re-added to Unikeys with 0, and its TXA and DES files are removed.
			_journal!.Unikeys.Add(keys[i].Substring(1), 0);
			DeleteTxaFiles(keys[i]);
			modifier.RemakeGroupMembers(mo, positions[i]);
		}
		// The month's count drops by the number of keys deleted.
		_journal!.AdjustOpsQns(mo, -keys.Count);
		InvalidateBalance(mo);
		UpdateUpti();
		result.ClearOutput();
		result.TrailingFragment = DeletedAnswer;
	}

	/// <summary>
	/// Accepts only "{ key1 key2 }": both keys 8 characters, the same month letter A..L, and key2
	/// ordinally greater than key1; any other shape ends in E-17. Every record from position1 to
	/// position2 inclusive is blanked, while rights are checked only on the first, which must be
	/// the "{" operation.
	/// </summary>
	void DeleteGroup(RightsEntry entry, JournalModifier modifier, FscanEx fs, DispatchResult result)
	{
		if (!fs.Eol)
		{
			fs.Next();
			if (fs.IsIdent)
			{
				string key1 = fs.Sym;
				if (!fs.Eol)
				{
					fs.Next();
					if (fs.IsIdent)
					{
						string key2 = fs.Sym;
						if (!fs.Eol)
						{
							fs.Next();
							if (fs.Sym == "}" && fs.Eol
								&& string.CompareOrdinal(key2, key1) > 0
								&& key1.Length == 8 && key2.Length == 8
								&& key1[0] == key2[0] && key1[0] >= 'A' && key1[0] <= 'L')
							{
								// If position2 lies before position1 the loop runs no times and
								// the answer is still the deleted message.
								long position1 = _journal!.Unikeys.Find(key1.Substring(1)) - 1;
								long position2 = _journal.Unikeys.Find(key2.Substring(1)) - 1;
								if (position1 != -1 && position2 != -1)
								{
									int mo = key1[0] - 65 + 1;
									string file = JournalDatabase.Sym(_date.Year, mo);
									if (!File.Exists(_workDirName + file))
									{
										result.TrailingFragment = E05NoFile + file;
										return;
									}

									long numDeleted = 0;
									for (long pos = position1; pos <= position2; pos++)
									{
										var dd = modifier.ReadDoc0(mo, pos);
										if (pos == position1)
										{
											// The first record must be exactly "{", carry key1 as
											// its stamped key, and pass the delete and month
											// rights.
											if (dd.GetCas(1).S != "{")
											{
												result.TrailingFragment = "E-67 Диpектива вида { key key } пpименима только к гpупповым опеpациям";
												return;
											}

											string user = UnikeyStamp.SelectUserFromComment(dd.Comment);
											if (key1 != (char)(64 + mo) + UnikeyStamp.SelectUniKey_(dd.Comment, out _))
											{
												result.TrailingFragment = E89IndexGroup;
												return;
											}

											if (!UserRightUserList(entry, entry.User, entry.DeleteUsers, user))
											{
												result.TrailingFragment = E03NoRightDelete + user;
												return;
											}

											if (dd.Day + 100 * mo != _date.TrueDay + 100 * _trueMonth && !UserRightP(entry, mo))
											{
												result.TrailingFragment = E03NoRightMonth + RusMonths.R[mo];
												return;
											}
										}

										// Records already "null" are rewritten but not counted, so
										// numDeleted counts only live operations; a key is freed
										// only when both key and month parts are found in the
										// comment.
										if (!RupCompare.EqStrRup(dd.GetCas(1).S, "null"))
										{
											numDeleted++;
											string keyPart = UnikeyStamp.SelectUniKey_(dd.Comment, out string monthPart);
											if (keyPart.Length > 0 && monthPart.Length > 0)
											{
												_journal!.Unikeys.Add(keyPart, 0);
												DeleteTxaFiles((char)(64 + mo) + keyPart);
											}
										}
										dd.Sum = 0;
										dd.AssignComment("");
										dd.AssignCasString(1, "null");
										dd.AssignCasString(2, "");
										modifier.WriteDoc(mo, pos, dd);
									}

									_journal!.AdjustOpsQns(mo, -numDeleted);
									InvalidateBalance(mo);
									UpdateUpti();
									result.ClearOutput();
									result.TrailingFragment = DeletedAnswer;
									return;
								}
							}
						}
					}
				}
			}
		}

		result.TrailingFragment = E17KeyList;
	}

	void DeleteTxaFiles(string fullKey)
	{
		if (fullKey.Length == 0)
			return;
		// The month folder under TXA is chosen by the upper-cased first character; keys whose
		// first character is outside A..L are ignored.
		char ch = MilezoAscii.UpCase(fullKey[0]);
		if (ch < 'A' || ch > 'L')
			return;
		string monthDir = Path.Combine(_workDirName, "TXA", TxaDirectories.MonthDirs[ch - 65]) + Path.DirectorySeparatorChar;
		TryDeleteFile(monthDir + fullKey + ".TXA");
		TryDeleteFile(monthDir + fullKey + ".DES");
	}

	static void TryDeleteFile(string path)
	{
		// IO and access errors are swallowed, so a missing or locked file does not stop the
		// deletion.
		try
		{
			File.Delete(path);
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}

	/// <summary>
	/// "A E ..." edits an account field; otherwise the text is three quoted tokens, parent code,
	/// new code and the rest of the name, and a subaccount is created.
	/// </summary>
	void DirectiveA(string s, RequestHeader header, DispatchResult result)
	{
		var lines = result.Lines;
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			lines.Add(E04BadCommand);
			return;
		}

		if (_accounts == null)
		{
			lines.Add(E04BadCommand);
			return;
		}

		var fs = new FscanEx(s);
		if (fs.Sym == "E")
		{
			EditAccount(fs, result);
			return;
		}

		if (!IsQuoted(fs.Sym))
		{
			result.TrailingFragment = E11BadA;
			return;
		}

		string parent = Unquote(fs.Sym);
		fs.Next();
		if (!IsQuoted(fs.Sym))
		{
			result.TrailingFragment = E11BadA2;
			return;
		}

		string name = Unquote(fs.Sym);
		fs.Next();
		if (!IsQuoted(fs.Sym))
		{
			result.TrailingFragment = E11BadA2;
			return;
		}

		string nameRest = Unquote(fs.Sym);
		if (!IsQuoted(fs.Sym))
		{
			result.TrailingFragment = E11BadA2;
			return;
		}

		// Parent and new codes must be 1..10 characters and not all spaces.
		if (parent.Length < 1 || parent.Length > 10 || IsEmpty(parent))
		{
			result.TrailingFragment = E12BadParent;
			return;
		}

		if (name.Length < 1 || name.Length > 10 || IsEmpty(name))
		{
			result.TrailingFragment = E13BadName;
			return;
		}

		var parentNode = _accounts.Find(parent);
		if (parentNode == null)
		{
			result.TrailingFragment = E14NoAcnt + parent;
			return;
		}

		// A file named freeacnt in the data directory, together with the U right, unlocks creating
		// accounts under an account that has no children yet.
		bool freeAcnt = File.Exists(_workDirName + "freeacnt");
		if (parentNode == _accounts.Root)
			if (!freeAcnt || !entry.RightU)
			{
				result.TrailingFragment = "E-15: нельзя создать счет пеpвого уpовня: нет пpава U или нет FREEACNT";
				return;
			}

		// The parent must be a direct child of the root, so the tree holds at most two levels
		// below it.
		if (parentNode.Parent != _accounts.Root)
		{
			result.TrailingFragment = E15IsSub1 + parent + E15IsSub2;
			return;
		}

		if (!freeAcnt || !entry.RightU)
			if (parentNode.Children.Count == 0)
			{
				result.TrailingFragment = "E-15: у счета " + parent + " нет ни одного субсчета; или нет пpава U или нет FREEACNT";
				return;
			}

		// Spaces are removed from the new code after the length check, and the uniqueness check
		// uses the stripped code.
		var sb = new StringBuilder();
		foreach (char ch in name)
			if (ch != ' ')
				sb.Append(ch);
		name = sb.ToString();
		if (_accounts.Find(name) != null)
		{
			result.TrailingFragment = E16Exists1 + name + E16Exists2;
			return;
		}

		// NeedSaveAcnt defers writing the account plan and forces the operation tree to be
		// recompiled at the next rebuild.
		AccountTreeEdit.MakeAcnt(_accounts, parentNode, name, nameRest, _trueMonth);
		NeedSaveAcnt = true;
		UpdateUpti();
		result.TrailingFragment = AcntCreated1 + name + AcntCreated2;
	}

	/// <summary>
	/// Reads "E ·code· FIELD = value", where FIELD is AA, BA, N2, NPn or BPn with n in 1..9. Every
	/// failure clears all output and returns one E-11 line with msg appended.
	/// </summary>
	void EditAccount(FscanEx fs, DispatchResult result)
	{
		string msg = "";
		void Error()
		{
			result.Lines.Clear();
			result.TrailingFragment = null;
			result.Lines.Add("E-11: ошибка команды A E " + msg);
		}

		if (fs.Eol)
		{
			Error();
			return;
		}

		fs.Next();
		if (fs.Sym.Length < 3 || !IsQuoted(fs.Sym))
		{
			Error();
			return;
		}

		string code = Unquote(fs.Sym);
		var acnt = _accounts!.Find(code);
		if (acnt == null)
		{
			msg = ": счет " + code + " отсутствует";
			Error();
			return;
		}

		// Blanks are skipped before the field name is read.
		fs.GetNonBlank();
		fs.Next();
		if (fs.Eol)
		{
			Error();
			return;
		}

		string field = fs.Sym;
		bool isNP = field.Length == 3 && field.StartsWith("NP") && field[2] >= '1' && field[2] <= '9';
		bool isBP = field.Length == 3 && field.StartsWith("BP") && field[2] >= '1' && field[2] <= '9';
		bool isAA = field == "AA" || field == "BA" || field == "N2";
		if (!isAA && !isNP && !isBP)
		{
			Error();
			return;
		}

		fs.Next();
		if (fs.Sym != "=")
		{
			Error();
			return;
		}

		fs.Next();
		if (fs.Sym.Length == 0)
		{
			Error();
			return;
		}

		if (field == "AA")
		{
			if (!fs.IsNumber)
			{
				msg = ": для AA должно идти число";
				Error();
				return;
			}

			int a = (int)PasOps.Round(fs.Val);
			// Values -1, 0, 1 and 2 each map to one Cp866 byte; the mapping is computed first, and
			// the range check after it rejects any other number.
			byte aflag = a switch
			{
				-1 => MilezoEncoding.Cp866.GetBytes("П")[0],
				0 => MilezoEncoding.Cp866.GetBytes("Д")[0],
				1 => MilezoEncoding.Cp866.GetBytes("А")[0],
				2 => MilezoEncoding.Cp866.GetBytes("н")[0],
				_ => 0
			};
			if (a < -1 || a > 2)
			{
				msg = ": для AA допустимы только такие числа -1,0,1,2";
				Error();
				return;
			}

			acnt.Record.Aflag = aflag;
			NeedSaveAcnt = true;
			UpdateUpti();
			result.TrailingFragment = $"A E: ·{code}· AA={a}";
			return;
		}

		if (field == "BA")
		{
			if (!fs.IsNumber)
			{
				msg = ": для BA должно идти число";
				Error();
				return;
			}

			// BA sets the opening balance of a leaf account only; the change is added to its
			// parent unless the parent is the root. Example: 100 changed to 150 adds 50 to the
			// parent.
			if (acnt.Children.Count != 0)
			{
				msg = ": счет имеет субсчета; нельзя редактировать его остаток";
				Error();
				return;
			}
			double old = acnt.Record.Saldo0;
			acnt.Record.Saldo0 = fs.Val;
			var parent = acnt.Parent;
			if (parent != _accounts!.Root)
				parent.Record.Saldo0 += fs.Val - old;
			NeedSaveAcnt = true;
			UpdateUpti();
			result.TrailingFragment = $"A E: ·{code}· BA={fs.Sym}";
			return;
		}

		if (field == "N2")
		{
			if (fs.Sym.Length < 2 || !IsQuoted(fs.Sym))
			{
				msg = ": для N2 должно идти наименование счета, обрамленное ·";
				Error();
				return;
			}

			string text = Unquote(fs.Sym);
			var rest = acnt.Record.GetRest();
			rest.Name2 = text;
			acnt.Record.SetRest(rest);
			// Name2Len is a byte, so the stored length is capped at 255.
			acnt.Record.Name2Len = (byte)Math.Min(text.Length, 255);
			NeedSaveAcnt = true;
			UpdateUpti();
			result.TrailingFragment = $"A E: ·{code}· N2={text}";
			return;
		}

		if (isNP)
		{
			if (fs.Sym.Length < 2 || !IsQuoted(fs.Sym))
			{
				msg = ": для NPn должно идти наименование параметра, обрамленное ·";
				Error();
				return;
			}

			// n is the digit after NP, in 1..9.
			int n = field[2] - 48;
			string text = Unquote(fs.Sym);
			var rest = acnt.Record.GetRest();
			rest.SetParamName(n, text);
			acnt.Record.SetRest(rest);
			NeedSaveAcnt = true;
			UpdateUpti();
			result.TrailingFragment = $"A E: ·{code}· {field}={text}";
			return;
		}

		if (!fs.IsNumber)
		{
			msg = ": для BPn должно идти число";
			Error();
			return;
		}

		int nn = field[2] - 48;
		var r = acnt.Record.GetRest();
		r.SetParamV0(nn, fs.Val);
		acnt.Record.SetRest(r);
		NeedSaveAcnt = true;
		UpdateUpti();
		result.TrailingFragment = $"A E: ·{code}· {field}={fs.Sym}";
	}

	/// <summary>
	/// K removes a leaf account and needs the U right and the freeacnt file. Its opening balance is
	/// subtracted from the parent, the parent's NumLink drops by one, and the name index is
	/// invalidated so lookups stop finding it.
	/// </summary>
	void DirectiveK(string s, RequestHeader header, DispatchResult result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null || _accounts == null)
		{
			result.Lines.Add(E04BadCommand);
			return;
		}

		if (!entry.RightU)
		{
			result.TrailingFragment = E15NoRightU;
			return;
		}

		if (!File.Exists(_workDirName + "freeacnt"))
		{
			result.TrailingFragment = E15NoFreeAcnt;
			return;
		}

		var acnt = _accounts.Find(s);
		if (acnt == null)
		{
			result.TrailingFragment = E14NoAcnt + s;
			return;
		}

		if (acnt == _accounts.Root)
		{
			result.TrailingFragment = "E-14: нельзя удалить " + s;
			return;
		}

		if (acnt.Children.Count != 0)
		{
			result.TrailingFragment = "E-14: у счета есть субсчета";
			return;
		}

		var parent = acnt.Parent;
		// If Remove fails the answer is only the parent's name and the tree is unchanged, but the
		// save flag and UPTI are still set.
		string answ = parent.Name1;
		if (parent.ChildrenMutable.Remove(acnt))
		{
			parent.Record.Saldo0 -= acnt.Record.Saldo0;
			parent.Record.NumLink--;
			_accounts.InvalidateNameIndex();
			answ = AcntDeleted1 + s + AcntDeleted2;
		}

		NeedSaveAcnt = true;
		UpdateUpti();
		result.TrailingFragment = answ;
	}

	public string? BoxDirPath
	{
		get => _boxDirPath;
		// A non-null path always ends with a separator, so file names can be appended directly.
		set => _boxDirPath = value == null || Path.EndsInDirectorySeparator(value) ? value : value + Path.DirectorySeparatorChar;
	}

	/// <summary>
	/// P ! only touches UPTI; P - switches recalculation off, so EnsureBalance keeps a stale
	/// balance and the fast path is off; any other text switches it back on and marks the month it
	/// names as changed.
	/// </summary>
	void DirectiveP(string s, RequestHeader header, DispatchResult result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			result.Lines.Add(E04BadCommand);
			return;
		}

		if (s == "!")
		{
			UpdateUpti();
			return;
		}

		if (s == "-")
		{
			_noPastEvalMode = true;
			result.Write(RebalanceOff);
			return;
		}

		result.Write(RebalanceOn);
		_noPastEvalMode = false;
		PastIsChanged(s, entry, result);
	}

	/// <summary>
	/// Accepts the MC, DC and KEY qualifiers of O but no path or sum. It writes nothing to the
	/// journal and only invalidates the balance from the chosen month on, after the same rights
	/// checks; answers go through Write and WriteLine.
	/// </summary>
	void PastIsChanged(string s, RightsEntry entry, DispatchResult result)
	{
		const string E10BadP = "E-10: ошибка команды o (p) ";
		int moForYear = _trueMonth;
		int day = _date.TrueDay;
		bool hasMC = false, hasDC = false, hasKey = false, foundNotKey = false;
		string key = "";
		var fs = new FscanEx(s);
		// At least one token is examined, so an empty text or any unknown token ends in E-10.
		do
		{
			if (fs.Sym == "MC")
			{
				if (hasKey)
				{
					result.WriteLine(E10KeyMix);
					return;
				}

				foundNotKey = true;
				fs.Next();
				if (fs.Error)
				{
					result.WriteLine(E10BadP);
					return;
				}

				fs.Symbol("=");
				if (fs.Error || !fs.IsNumber)
				{
					result.WriteLine(E10BadP);
					return;
				}

				moForYear = (int)PasOps.Round(fs.Val);
				if (moForYear < 1 || moForYear > 12)
				{
					result.WriteLine(E70MonthRange);
					return;
				}

				if (moForYear > _trueMonth)
				{
					result.WriteLine(E70FutureMonth);
					return;
				}

				if (hasDC && day > ServerDateContext.MonthLen(moForYear, _date.Year))
				{
					result.WriteLine(E70DayOverMonth);
					return;
				}

				hasMC = true;
				fs.Next();
			}
			else if (fs.Sym == "DC")
			{
				if (hasKey)
				{
					result.WriteLine(E10KeyMix);
					return;
				}

				foundNotKey = true;
				fs.Next();
				if (fs.Error)
				{
					result.WriteLine(E10BadP);
					return;
				}

				fs.Symbol("=");
				if (fs.Error || !fs.IsNumber)
				{
					result.WriteLine(E10BadP);
					return;
				}

				day = (int)PasOps.Round(fs.Val);
				hasDC = true;
				if (day < 1)
				{
					result.WriteLine(E70DayUnder1);
					return;
				}

				if (hasMC)
				{
					if (day > ServerDateContext.MonthLen(moForYear, _date.Year))
					{
						result.WriteLine(E70DayOverMonth);
						return;
					}
				}
				else if (day > 31)
				{
					result.WriteLine(E70DayOver31);
					return;
				}

				fs.Next();
			}
			else if (fs.Sym == "KEY")
			{
				if (hasKey || foundNotKey)
				{
					result.WriteLine(E10KeyMix);
					return;
				}

				hasKey = true;
				if (fs.Eol)
				{
					result.WriteLine(E10BadP);
					return;
				}

				fs.Next();
				if (fs.Sym != "=" || fs.Eol)
				{
					result.WriteLine(E10BadP);
					return;
				}

				fs.Next();
				if (!fs.IsIdent)
				{
					result.Write(E17BadKey);
					return;
				}

				if (!IsValidKey(fs.Sym))
				{
					result.Write(E18BadKey + fs.Sym);
					return;
				}

				key = fs.Sym;
				fs.Next();
			}
			else
			{
				result.WriteLine(E10BadP);
				return;
			}
		}
		while (!fs.Eol);
		// With KEY the month comes from the key's letter; the stored record is checked for key
		// match, modify right and month right.
		if (hasKey)
		{
			int mo = key[0] - 65 + 1;
			string keyWithoutMonth = key.Substring(1);
			var modifier = EnsureModifier();
			long pos = _journal!.Unikeys.Find(keyWithoutMonth) - 1;
			if (pos == -1)
			{
				result.Write(E25NoOp + (char)(mo + 64) + keyWithoutMonth);
				return;
			}

			string file = JournalDatabase.Sym(_date.Year, mo);
			if (!File.Exists(_workDirName + file))
			{
				result.Write(E25NoOp + (char)(mo + 64) + keyWithoutMonth);
				return;
			}

			DocRecord d0 = modifier.ReadDoc0OrNull(mo, pos) ?? new DocRecord(new byte[DocRecord.Size]);
			if (UnikeyStamp.SelectUniKey_(d0.Comment, out _) != keyWithoutMonth)
			{
				result.Write(E25NoOp + (char)(mo + 64) + keyWithoutMonth);
				return;
			}

			string user = UnikeyStamp.SelectUserFromComment(d0.Comment);
			if (!UserRightUserList(entry, entry.User, entry.DeleteUsers, user))
			{
				result.Write(E03NoRightModify + user);
				return;
			}

			if (d0.Day + 100 * mo != _date.TrueDay + 100 * _trueMonth && !UserRightP(entry, mo))
			{
				result.Write(E03NoRightMonth + RusMonths.R[mo]);
				return;
			}

			// The key's month is invalidated, not a month taken from the stored operation's date.
			InvalidateBalance(mo);
			UpdateUpti();
			return;
		}

		if (day + 100 * moForYear != _date.TrueDay + 100 * _trueMonth && !UserRightP(entry, moForYear))
		{
			result.Write(E03NoRightMonth + RusMonths.R[moForYear]);
			return;
		}

		InvalidateBalance(moForYear);
		UpdateUpti();
	}

	/// <summary>
	/// Отметка обновления: файл UPTI в каталоге каналов и во всех его подкаталогах.
	/// </summary>
	public void UpdateUpti()
	{
		// Every data change comes here, so the form answer cache is dropped even when no channel
		// directory is set.
		_formCache?.InvalidateAll();
		if (BoxDirPath == null)
			return;
		string root = Path.EndsInDirectorySeparator(BoxDirPath) ? BoxDirPath : BoxDirPath + Path.DirectorySeparatorChar;
		string stamp = JournalModifier.TimeStampOf(_clock);
		var start = _stats.StartTime;
		// The server start time is written as hhmmsscc, e.g. 9:05:07.340 gives 9050734.
		string startL = (start.Hour * 1000000 + start.Minute * 10000 + start.Second * 100 + start.Millisecond / 10).ToString();
		UpdateUptiDir(root, stamp, startL);
	}

	static void UpdateUptiDir(string dir, string stamp, string startL)
	{
		// Writes UPTI in dir and then in every subdirectory; an enumeration error stops the walk
		// only below that directory.
		WriteUpti(dir + "UPTI", stamp, startL);
		try
		{
			foreach (string sub in Directory.EnumerateDirectories(dir))
				UpdateUptiDir(sub + Path.DirectorySeparatorChar, stamp, startL);
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}

	static void WriteUpti(string path, string stamp, string startL)
	{
		// IO errors are retried every 100 ms; after 50 retries the next IO error ends the loop, so
		// a locked file costs about 5 s. Access errors give up at once.
		int attempt = 0;
		while (true)
		{
			try
			{
				File.WriteAllText(path, stamp + "\r\n" + startL + "\r\n");
				break;
			}
			catch (IOException) when (attempt < 50)
			{
				Thread.Sleep(100);
			}
			catch (IOException)
			{
				break;
			}
			catch (UnauthorizedAccessException)
			{
				break;
			}
			attempt++;
		}
	}

	/// <summary>
	/// Wraps Fscan and adds an Error flag recomputed on each Next from Fscan's ERROR symbols.
	/// </summary>
	sealed class FscanEx
	{
		readonly Fscan _fs;

		public FscanEx(string src)
		{
			_fs = new Fscan(src);
		}

		public string Sym => _fs.Sym;

		public double Val => _fs.Val;

		public bool Eol => _fs.Eol;

		public bool IsNumber => _fs.IsNumber;

		public bool IsIdent => _fs.IsIdent;

		public bool Error { get; private set; }

		public void Next()
		{
			_fs.Next();
			string sym = Sym;
			Error = sym == "ERROR 1" || sym == "ERROR 2" || sym == "ERROR 3";
		}

		/// <summary>
		/// Symbol consumes the expected token, or sets Error without moving on.
		/// </summary>
		public void Symbol(string s)
		{
			if (Sym != s)
			{
				Error = true;
				return;
			}

			Next();
		}

		public void GetNonBlank() => _fs.GetNonBlank();
	}
}
