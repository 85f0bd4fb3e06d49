/*
 * Handles the M directive, by which a user with the U right takes or releases the monopoly for the
 * current channel, and the L directive, which prints the text attached to a journal operation. L
 * turns the operation key into a month and a journal position, reads the operation and checks that
 * the caller may see its author's documents. It then prints the matching .TXA file, or for an
 * operation closing a '{' … '}' group the files of every operation in the group.
 */
using Milezo.Core.CompUnit;
using Milezo.Core.Journal;

namespace Milezo.Core.Box;

/// <summary>Директивы монополии M и текстов документов L.</summary>
public sealed partial class SimpleDirectives
{
	/// <summary>M ON/OFF: монополия канала на сервер.</summary>
	void DirectiveM(string s, RequestHeader header, DispatchResult result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			result.Lines.Add(E04BadCommand);
			return;
		}

		if (!entry.RightU)
		{
			result.WriteLine(E03NoRightMono);
			return;
		}

		string cmd = StripStr(s);
		if (MilezoAscii.EqStrLat(cmd, "ON"))
		{
			// ON simply overwrites any channel already holding the monopoly.
			MonoChannel = CurrentBoxChannel;
			result.WriteLine(MonoOn);
			return;
		}

		if (MilezoAscii.EqStrLat(cmd, "OFF"))
		{
			// OFF with no monopoly only reports that; otherwise it clears the monopoly whichever
			// channel set it.
			if (MonoChannel == null)
			{
				result.WriteLine(MonoWasNone);
				return;
			}

			result.WriteLine(MonoOff);
			MonoChannel = null;
			return;
		}

		result.WriteLine(E04BadCommand);                       // не ON и не OFF — неверная директива
	}

	/// <summary>L: текст документа, прикрепленного к операции (для группы — всех её операций).</summary>
	void DirectiveL(string s, RequestHeader header, DispatchResult result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			result.Lines.Add(E04BadCommand);
			return;
		}

		var modifier = EnsureModifier();
		var fs = new FscanEx(s);
		if (!fs.IsIdent)
		{
			result.Write(E17KeyExpected);
			return;
		}

		if (!IsValidKey(fs.Sym))
		{
			result.Write(E18BadKey + fs.Sym);
			return;
		}

		string key = fs.Sym;
		// The key's first letter is the month, so 'A' gives 1 and 'C' gives 3. The rest is looked
		// up in Unikeys and shifted to a 0-based position, so a result of 0 becomes -1 and means
		// not found.
		int mo = key[0] - 65 + 1;
		long pos = _journal!.Unikeys.Find(key.Substring(1)) - 1;
		if (pos < 0)
		{
			result.Write(E25NoOpShort + key);
			return;
		}

		string file = JournalDatabase.Sym(_date.Year, mo);
		if (!File.Exists(_workDirName + file))
		{
			result.Write(E05NoFile + file);
			return;
		}

		var d0 = modifier.ReadDoc0OrNull(mo, pos);
		if (d0 == null)
		{
			result.Write("E-23: ошибка чтения опеpации");
			return;
		}

		// The author is taken from the operation's comment and checked against the caller's
		// journal user list.
		string user = UnikeyStamp.SelectUserFromComment(d0.Comment);
		if (!UserRightUserList(entry, entry.User, entry.JournalUsers, user))
		{
			result.Write(E03NoRightDoc + user);
			return;
		}

		// An operation whose first cas is '}' closes a group. The scan walks back through the same
		// day to the opening '{' and prints every operation from there to this one, each under the
		// month and key stored in its own comment. If the day changes before a '{' is found, only
		// this operation is printed.
		if (d0.GetCas(1).S == "}")
		{
			int day = d0.Day;
			for (long pos2 = pos; pos2 >= 0; pos2--)
			{
				var d2 = modifier.ReadDoc0(mo, pos2);
				if (d2.Day != day)
					break;
				if (d2.GetCas(1).S == "{")
				{
					for (long p = pos2; p <= pos; p++)
					{
						string keyPart = UnikeyStamp.SelectUniKey_(modifier.ReadDoc0(mo, p).Comment, out string monthPart);
						OutPD(result, monthPart + keyPart, false);
					}

					return;
				}
			}
		}

		OutPD(result, key, true);
	}

	void OutPD(DispatchResult result, string key, bool reportMissing)
	{
		// Only keys starting with 'A' to 'L' have a month directory; the index is the letter minus
		// 'A', so 'C' uses MonthDirs[2].
		if (key.Length == 0 || key[0] < 'A' || key[0] > 'L')
		{
			result.Write(E71NoTxa + key + ".TXA");
			return;
		}

		string path = Path.Combine(_workDirName, "TXA", TxaDirectories.MonthDirs[key[0] - 65], key + ".TXA");
		if (!File.Exists(path))
		{
			// Within a group a missing file is shown only by its key and a space, so the other
			// documents still print.
			result.Write(reportMissing ? E71NoTxa + key + ".TXA" : key + " ");
			return;
		}

		foreach (string line in PasTextFile.ReadLines(path))
			result.WriteLine(line);
	}

	/// <summary>
	/// Index 0 is empty so that a month number 1 to 12 picks its name directly.
	/// </summary>
	static readonly string[] RusMonthI = { "", "янваpь", "февpаль", "маpт", "апpель", "май", "июнь", "июль", "август", "сентябpь", "октябpь", "ноябpь", "декабpь" };
}
