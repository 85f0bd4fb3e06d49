/*
 * Drives the journal directives O, D, P, L and J through their text answers on a copy of the
 * example base. It checks the month files, day index, keys and balance state that those answers
 * leave behind. The constructor gives each test fresh directives. Calling StartDirectives again in
 * the middle of a test acts as a server restart that rereads the same files.
 */
using Milezo.Core;
using Milezo.Core.Journal;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Директивы журнала O, D, P, L, J через SimpleDirectives, как их вызывает сервер, на копии базы-примера
/// (сегодня 15 марта 2025: март — текущий месяц).
/// </summary>
public sealed class JournalDirectivesTests : ExampleBase
{
	public JournalDirectivesTests() => StartDirectives();

	/// <summary>
	/// Both suffixes begin with a space and separate fields with ·, so they append directly after
	/// the amount in an O request.
	/// </summary>
	const string Cash = " ·Касса·Получение наличных·";
	const string Buyers = " ·Покупатели·Оплата от покупателя·";

	[Fact]
	public void O_EntersInTwoMonths_AndARestartFindsThem()
	{
		// The letter in a key follows the month here, B for February and C for March, while the
		// number keeps counting across months. After the restart the next key is 003, so the
		// counter is recovered from the month files.
		Assert.Equal("CAAA-001 ", Ask("O 100" + Cash + "··сегодня·"));
		Assert.Equal("BAAA-002 ", Ask("O MC=2 DC=5 200" + Cash));
		Assert.True(File.Exists(Path.Combine(DataDir, "202502.F3P")) && File.Exists(Path.Combine(DataDir, "202503.F3P")));

		StartDirectives();
		string j = Ask("J");
		Assert.Contains("BAAA-002 05.02 200 IVANOV ·Касса·Получение наличных·", j);
		Assert.Contains("CAAA-001 15.03 100 IVANOV ·Касса·Получение наличных···сегодня·", j);
		Assert.Equal("CAAA-003 ", Ask("O 1" + Cash));
	}

	[Fact]
	public void O_Key_ChangesTheOperation()
	{
		Ask("O MC=2 DC=5 200" + Cash);
		// With KEY= the existing operation is replaced in place and keeps its date 05.02. Unlike
		// the answer for a new entry, this answer has no trailing space.
		Assert.Equal("BAAA-001", Ask("O KEY=BAAA-001 350" + Buyers));
		Assert.StartsWith("BAAA-001 05.02 350 IVANOV ·Покупатели·Оплата от покупателя·", Ask("J BAAA-001"));
		Assert.True(Directives.BalanceDirty);
	}

	[Fact]
	public void D_DeletesOneAndAGroup()
	{
		Directives.RebuildBalance();
		Ask("O 100" + Cash);
		// The entries get the keys 001 for cash, 002 for the opening brace, 003 for cash and 004
		// for the closing brace.
		Ask("O 0 ·{·");
		Ask("O 5" + Cash);
		Ask("O 0 ·}·");
		Assert.Equal("удалено", Ask("D CAAA-001"));
		Assert.Equal("E-45: нельзя удалять { или }", Ask("D CAAA-002"));
		// A group delete names the brace pair and removes everything between the braces. So 003
		// goes too, and the later KEY lookup for it fails.
		Assert.Equal("удалено", Ask("D { CAAA-002 CAAA-004 }"));
		Assert.Equal("", Ask("J"));
		Assert.Equal("E-25: нет опеpации с ключом CAAA-003", Ask("O KEY=CAAA-003 1" + Cash));
		Assert.Equal(0, JournalDatabase.Scan(DataDir, 2025).OpsQns(3));
		// Пересчет текущего месяца после удаления не удваивает его обороты.
		Assert.Contains("50 Касса                          10000.00", Ask("R ACCOUNTS"));
	}

	[Fact]
	public void A_month_file_in_lower_case_sets_the_year()
	{
		// A month file named in lower case still counts, and its year wins over the 2025 clock.
		File.WriteAllBytes(Path.Combine(DataDir, "202403.f3p"), []);
		Assert.Equal(2024, ServerDateContext.Detect(DataDir, ServerClock.Fixed(2025, 3, 15)).Year);
	}

	[Fact]
	public void O_DateAndRightRules()
	{
		Assert.Equal("E-70: нельзя вводить опеpации в будущий месяц", Ask("O MC=4 1" + Cash));
		Assert.Equal("E-70: номеp дня больше гpаницы месяца", Ask("O MC=2 DC=30 1" + Cash));
		Assert.Equal("E-03: нет пpава на вмешательство в февpаль", Ask("O MC=2 DC=5 1" + Cash, "PETROV", "2222"));
		Assert.StartsWith("E-03: нет пpава на использование ветви Капитал", Ask("O 1 ·Капитал·Взнос в уставный капитал·", "PETROV", "2222"));
		// The earlier attempts all fail, so this brace becomes CAAA-001 and the next cash entry
		// becomes CAAA-002, owned by IVANOV.
		Ask("O 0 ·{·");
		Assert.Equal("E-45: нельзя изменять опеpации { или }", Ask("O KEY=CAAA-001 1" + Cash));
		Ask("O 1" + Cash);
		Assert.Equal("E-03: нет пpава на модификацию опеpаций пользователя IVANOV", Ask("O KEY=CAAA-002 1" + Buyers, "PETROV", "2222"));
	}

	[Fact]
	public void O_EarlierDay_IsInsertedBeforeLaterDays()
	{
		Ask("O DC=10 1" + Cash);
		Ask("O DC=12 2" + Cash);
		Assert.Equal("CAAA-003 ", Ask("O DC=3 3" + Cash));
		var lines = Ask("J").Split('\n');
		Assert.Equal(new[] { "CAAA-003", "CAAA-001", "CAAA-002" }, lines.Select(l => l[..8]));
		Assert.StartsWith("CAAA-002 12.03 2", Ask("J CAAA-002"));
		var db = JournalDatabase.Scan(DataDir, 2025);
		// DayAddr gives the index of the first operation on or after that day. Day 5 has no
		// operation, so it points at the day-10 entry at index 1.
		Assert.Equal(new long[] { 0, 1, 1, 2 }, new[] { db.DayAddr(3, 3), db.DayAddr(3, 5), db.DayAddr(3, 10), db.DayAddr(3, 12) });
		Assert.False(File.Exists(Path.Combine(DataDir, "202503.F3P.BAK")));
	}

	[Fact]
	public void J_ListsOnlyWhatTheUserMaySee_WithinTheDesiredMonths()
	{
		Ask("O MC=2 DC=5 1" + Cash);
		Ask("O 2" + Buyers, "PETROV", "2222");
		Assert.Equal(2, Ask("J").Split('\n').Length);
		Assert.StartsWith("CAAA-002 15.03 2 PETROV", Ask("J", "PETROV", "2222"));
		Assert.Equal("E-03: нет пpава на пpосмотp опеpаций пользователя IVANOV", Ask("J BAAA-001", "PETROV", "2222"));
		Assert.StartsWith("CAAA-002", Ask("J", desire: "   C C"));
		Assert.StartsWith("BAAA-001", Ask("J", desire: "        IVANOV"));
	}

	[Fact]
	public void L_ReturnsTheDocumentText()
	{
		Ask("O 100 ·Касса·Кассовый ордер·");
		Directives.RebuildIfDirty();
		Assert.Equal("Кассовый ордер\nСумма       100.00", Ask("L CAAA-001"));
		Assert.Equal("E-25: нет опеpации CAAA-009", Ask("L CAAA-009"));
	}

	[Fact]
	public void P_Key_MarksTheBalanceDirtyFromThatMonth()
	{
		Ask("O MC=2 DC=5 1" + Cash);
		StartDirectives();
		Directives.RebuildBalance();
		Assert.False(Directives.BalanceDirty);
		Assert.Equal("Пересчет включен", Ask("P KEY=BAAA-001"));
		Assert.True(Directives.BalanceDirty);
		Directives.RebuildIfDirty();
		// The rebuild starts at February, the month of the operation named by P.
		Assert.Equal(2, Directives.LastRebuildStartMonth);
		// For an unknown key the confirmation is still produced, and the error follows it directly
		// with no separator.
		Assert.Equal("Пересчет включенE-25: нет опеpации с ключом BAAA-007", Ask("P KEY=BAAA-007"));
	}
}
