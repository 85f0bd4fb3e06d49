/*
 * Tests for the form directives R, G, E, F, F+, Q and W FORM, and for the base image, called
 * through SimpleDirectives on a fresh copy of the example base. Ask sends a directive as a user,
 * IVANOV by default; a G program's lines go in body. Errors come back as E-codes with line and
 * position.
 */
using Milezo.Core;
using Milezo.Core.Accounting;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Директивы форм R, G, E, F, F+, Q, W FORM и образ базы через SimpleDirectives, как их вызывает сервер,
/// на копии базы-примера (сегодня 15 марта 2025).
/// </summary>
public sealed class FormDirectivesTests : ExampleBase
{
	public FormDirectivesTests() => StartDirectives();

	[Fact]
	public void R_RunsAForm_AndItsBalancesFollowTheOperations()
	{
		// The first report is kept to show the balances before the operation that follows.
		string before = Ask("R ACCOUNTS");
		Assert.StartsWith("Счета и остатки\n50 Касса                          10000.00", before);
		Assert.Contains("   ООО Ромашка", before);
		// The operation posts to the accounts, and the next run of the same form must show the new
		// balance of account 51, not an earlier answer.
		Ask("O 100 ·Капитал·Взнос в уставный капитал·");
		Assert.Contains("51 Расчетный счет                 50100.00", Ask("R ACCOUNTS"));
		Assert.Equal("E-03: нет пpава на запуск фоpмы TABLE", Ask("R TABLE", "PETROV", "2222"));
	}

	[Fact]
	public void R_AnswersFromTheCache_UntilTheDataChange()
	{
		Directory.CreateDirectory(Path.Combine(DataDir, "CACHE"));
		// CONFIG.TXT lists the forms whose answers are cached, here ACCOUNTS.
		File.WriteAllText(Path.Combine(DataDir, "CACHE", "CONFIG.TXT"), "THESE+\r\nACCOUNTS\r\n");
		Ask("R ACCOUNTS");
		// The cached answer file is replaced by hand, so the following answer proves it was read
		// from the cache and not computed.
		File.WriteAllText(Path.Combine(DataDir, "CACHE", "10000001"), "из кэша\r\n", MilezoEncoding.Cp866);
		Assert.Equal("из кэша", Ask("R ACCOUNTS"));
		// TABLE is not in the cache list and is still run normally.
		Assert.StartsWith("Таблица", Ask("R TABLE"));
		// The posted operation changes the data, so the cache is bypassed and the real balances
		// return.
		Ask("O 100 ·Капитал·Взнос в уставный капитал·");
		Assert.Contains("51 Расчетный счет                 50100.00", Ask("R ACCOUNTS"));
	}

	[Fact]
	public void R_WordsAndQuestion()
	{
		Assert.Contains("Десять тысяч руб.", Ask("R WORDS"));
		Assert.EndsWith("Выдать Петров               дважды по      30.00, всего          60.00", Ask("R QUESTION ·Петров·30·"));
		// Without the second parameter the form asks a question, and the answer ends with it as
		// "Q-?:".
		Assert.EndsWith("Q-?: Сколько?", Ask("R QUESTION ·Петров·"));
	}

	[Fact]
	public void G_SyntaxAndRunErrorsAnswerTheirLine()
	{
		// E-26 marks a compile error and E-27 a run error. Both carry the line and position within
		// the body.
		Assert.Equal("E-26: 2:10 Тpебуется ENDIF чтобы завеpшить IF", Ask("G X", body: new[] { "A=1", "IF A>0 B=2" }));
		Assert.Equal("E-27: 1:5 Деление на 0", Ask("G X", body: new[] { "A=1/0" }));
	}

	[Fact]
	public void G_ConditionLinesPrintNothing_AndTolerantLinesGoOnAfterTheSkippedStatement()
	{
		// FIRST.RPT is written into the data folder before the G program runs, and its Z=5 is what
		// the second assertion prints.
		File.WriteAllText(Path.Combine(DataDir, "FIRST.RPT"), "LSOLVE 1; Z=5\r\n");
		// A line starting with "!" is a condition that prints nothing and decides whether the next
		// line is output. Only "да" follows a true condition.
		Assert.Equal("да", Ask("G X", body: new[] { "A=1", "! A>0", "да", "! A<0", "нет" }));
		Assert.Equal("    5", Ask("G X", body: new[] { "^^^^Z" }));
	}

	[Fact]
	public void G_FactStatementsTakeEveryListedField()
	{
		// Two fact records, each a date followed by N fields and separated by a blank line.
		File.WriteAllText(Path.Combine(DataDir, "FACTS.B"), "5.3.2024\r\nN=5\r\nN=7\r\n\r\n6.3.2024\r\nN=1\r\nN=2\r\n");
		// The expected line shows a total landing in each of AB, C and D, including D, which is
		// listed after "??".
		Assert.Equal("    6    9    9",
			Ask("G X", body: new[] { "AB=0", "C=0", "D=0", "REWIND FACTS", "TOTAL ?AB, ?C", "TOTAL ??, ?D", "^^^AB ^^^C ^^^D" }));
		Assert.StartsWith("E-27: 1:", Ask("G X", body: new[] { "ERASE ?A" }));
	}

	[Fact]
	public void G_LoadDirListsSubfolders_AndCharCodeChecksThePosition()
	{
		// LOADDIR puts the count of matching subfolders in ld.N and their names in ld.1 onward.
		// One folder, HELP, matches.
		Assert.Equal("  1 HELP", Ask("G X", body: new[] { "LOADDIR 'HE*'", "N=[GED 'ld.N']", "S=[GED 'ld.1']", "^^N ^S^^" }));
		// A character position of 0 is outside the string, so this is a run error at 1:14.
		Assert.Equal("E-27: 1:14 Указанная позиция вне пpеделов стpоки", Ask("G X", body: new[] { "N=[HC 'abc',0]" }));
	}

	[Fact]
	public void G_TfAndUfWriteTheTreeAndTheRightsToExtrd()
	{
		// The count from TF must be positive, and the second tree line holds account Касса.
		string r = Ask("G X", body: new[] { "N=[TF '+']", "S=[GED 'tf.2']", "^^N ^S^^^^^^^" });
		Assert.Matches(@"^ *[1-9]\d* \u0011Касса", r);
		Assert.EndsWith(" IVANOV 1111", Ask("G X", body: new[] { "N=[UF '+']", "S=[GED 'uf.1']", "^^N ^S^^^^^^^^^^^" }).TrimEnd());
	}

	[Fact]
	public void G_RewindFactsRange_TakesAFullDate_AndAReversedRangeIsEmpty()
	{
		// FACTS.B is rewritten and the directives restarted, so the range below sees only the
		// single 5 March 2024 record.
		File.WriteAllLines(Path.Combine(DataDir, "FACTS.B"), new[] { "5.3.2024", "S=a" }, MilezoEncoding.Cp866);
		StartDirectives();
		string Found(string range) => Ask("G X", body: new[] { "REWIND FACTS RANGE " + range, "TOTAL {1,'a'}", "N=[FOUND]", "^^N^^^^" }).Trim();
		// Full dates are given as year.monthday. March 2024 contains the record, so one fact is
		// found.
		Assert.Equal("1.0000", Found("2024.0301, 2024.0331"));
		// With the bounds reversed the range is empty, and nothing is found.
		Assert.Equal("0.0000", Found("2024.0331, 2024.0301"));
	}

	[Fact]
	public void G_Sed_AfterAnotherProgramRefinedExtrd_OverwritesNoOtherVariable()
	{
		// Three records are written to EXTRD.DAT in order: a, b, c.
		Ask("G X", body: new[] { "N=[SED 'a', 0]", "N=[SED 'b', 1]", "N=[SED 'c', 2]" });
		// Another program refines EXTRD.DAT in place: the zero record of a goes, the later ones move up.
		string path = Path.Combine(DataDir, "EXTRD.DAT");
		// EXTRD.DAT is a sequence of fixed-size records. The record for a is dropped, so b and c
		// each move up one slot.
		var kept = File.ReadAllBytes(path).Chunk(ExtrdRuntime.RecordSize).Where(r => !MilezoEncoding.Cp866.GetString(r).Contains("a N= 0."));
		File.WriteAllBytes(path, kept.SelectMany(r => r).ToArray());
		// b is updated after the shift. c must keep its value 2, so the write has to find b where
		// it now sits and not at the slot it held before.
		Ask("G X", body: new[] { "N=[SED 'b', 5]" });
		Assert.Equal(2, ExtrdRuntime.Load(DataDir, false).Get("c").N);
	}

	[Fact]
	public void E_EvaluatesNumbersAndStrings()
	{
		// Numbers are answered with a trailing point and padding, which Trim removes.
		Assert.Equal("14.", Ask("E 2+3*4").Trim());
		Assert.Equal("'abcd'", Ask("E 'ab'+'cd'"));
		Assert.EndsWith("Деление на 0", Ask("E 1/0"));
		// EA 50 gives account 50's balance, the same 10000 that the ACCOUNTS form shows.
		Assert.Equal("10000.", Ask("E [EA 50]").Trim());
	}

	[Fact]
	public void F_ListsTheUsersForms()
	{
		string all = Ask("F");
		Assert.StartsWith("Все фоpмы", all);
		Assert.Contains("\nTABLE    Таблица остатков\n", all);
		// PETROV gets a heading naming him and a list without TABLE, which he has no right to run.
		Assert.Equal("Фоpмы, доступные пользователю PETROV", Ask("F", "PETROV", "2222").Split('\n')[0]);
		Assert.DoesNotContain("TABLE", Ask("F", "PETROV", "2222"));
		// F+ adds each form's parameter description to the listing.
		Assert.Contains("\nQUESTION   N---------  Ответ на вопрос\n", Ask("F+"));
	}

	[Fact]
	public void Q_WritesTheFinalState_AndWFormRecompiles()
	{
		// Q writes the final state into three files in the data folder, and PETROV lacks the right
		// to do so.
		Assert.Equal("конечное состояние записано в ACNT.E, EXTRA.E и FACTS.E", Ask("Q X"));
		foreach (string f in new[] { "ACNT.E", "EXTRA.E", "FACTS.E" })
			Assert.True(File.Exists(Path.Combine(DataDir, f)), f);
		Assert.Equal("E-03: нет пpава на запись конечного состояния счетов", Ask("Q X", "PETROV", "2222"));

		// TABLE is run once so it is compiled before its source is replaced with a broken one.
		Ask("R TABLE");
		File.WriteAllLines(Path.Combine(DataDir, "TABLE.RPT"), new[] { "Новая таблица", "IF 1" }, MilezoEncoding.Cp866);
		// W FORM reports each form that fails to compile and finishes with the completion line.
		string w = Ask("W FORM");
		Assert.Contains("* * * Ошибка в файле TABLE.RPT: 2:4 Тpебуется ENDIF чтобы завеpшить IF", w);
		Assert.EndsWith("пеpекомпиляция фоpм завеpшена", w);
		// After a failed recompile the form is not run, and it answers with an error.
		Assert.StartsWith("E-26: Фоpма TABLE содеpжала ошибки", Ask("R TABLE"));
	}

	[Fact]
	public void WForm_LeavesAnUnchangedFormWithALongNameAlone()
	{
		File.WriteAllLines(Path.Combine(DataDir, "LONGFORMNAME.RPT"), new[] { "Длинное имя" }, MilezoEncoding.Cp866);
		// An unchanged form is not recompiled, so its long name does not appear in the report.
		Assert.DoesNotContain("LONGFORMNAME", Ask("W FORM"));
	}

	[Fact]
	public void BaseImage_WritesAndReadsBackTheCompiledForms()
	{
		Ask("O 100 ·Капитал·Взнос в уставный капитал·");
		string expected = Ask("R ACCOUNTS");
		// The image holds the compiled forms. The directives are restarted before the restore so
		// that the answer must come from the image.
		Assert.True(Directives.SaveBaseImage(out string info), info);
		StartDirectives();
		Assert.True(Directives.TryRestoreBaseImage(out info), info);
		Assert.Equal(expected, Ask("R ACCOUNTS"));
	}
}
