using Milezo.Core;
using Milezo.Core.Box;
using Milezo.Core.Journal;
using Milezo.Core.Trees;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Директивы форм R, G, E, F, F+, Q, W FORM и образ базы через SimpleDirectives, как их вызывает сервер,
/// на копии базы-примера (сегодня 15 марта 2025).
/// </summary>
public sealed class FormDirectivesTests : IDisposable
{
	readonly string _dir = Path.Combine(Path.GetTempPath(), "h6-forms-" + Guid.NewGuid().ToString("N"));
	SimpleDirectives _sd;

	public FormDirectivesTests()
	{
		string src = Path.Combine(FindRoot(), "example", "base");
		foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
		{
			string to = Path.Combine(_dir, Path.GetRelativePath(src, f));
			Directory.CreateDirectory(Path.GetDirectoryName(to)!);
			File.Copy(f, to);
		}

		TxaDirectories.Ensure(_dir);
		_sd = Start();
	}

	static string FindRoot()
	{
		var d = new DirectoryInfo(AppContext.BaseDirectory);
		while (d != null && !File.Exists(Path.Combine(d.FullName, "Milezo.sln")))
			d = d.Parent;
		return d?.FullName ?? "/work/main";
	}

	SimpleDirectives Start() =>
		new(_dir, RightsTable.Load(Path.Combine(_dir, "_RIGHTS_.MILEZO"), 3), clock: ServerClock.Fixed(2025, 3, 15),
			casTree: CasTreeLoader.Load(Path.Combine(_dir, "CAS.RUL")), accounts: AccountTreeLoader.Load(Path.Combine(_dir, "ACNT.A3P")));

	public void Dispose() => Directory.Delete(_dir, true);

	string Ask(string directive, string user = "IVANOV", string pswd = "1111", params string[] body)
	{
		var header = RequestHeader.Parse(MilezoEncoding.Cp866.GetBytes(user + "·" + pswd + "··" + directive));
		if (body.Length > 0)
			header.FormBodyLines = body.Select(l => MilezoEncoding.Cp866.GetBytes(l)).ToList();
		var r = _sd.Dispatch(header);
		return string.Join("\n", r.Lines) + r.TrailingFragment;
	}

	[Fact]
	public void R_RunsAForm_AndItsBalancesFollowTheOperations()
	{
		string before = Ask("R ACCOUNTS");
		Assert.StartsWith("Счета и остатки\n50 Касса                          10000.00", before);
		Assert.Contains("   ООО Ромашка", before);
		Ask("O 100 ·Капитал·Взнос в уставный капитал·");
		Assert.Contains("51 Расчетный счет                 50100.00", Ask("R ACCOUNTS"));
		Assert.Equal("E-03: нет пpава на запуск фоpмы TABLE", Ask("R TABLE", "PETROV", "2222"));
	}

	[Fact]
	public void R_AnswersFromTheCache_UntilTheDataChange()
	{
		Directory.CreateDirectory(Path.Combine(_dir, "CACHE"));
		File.WriteAllText(Path.Combine(_dir, "CACHE", "CONFIG.TXT"), "THESE+\r\nACCOUNTS\r\n");
		Ask("R ACCOUNTS");
		File.WriteAllText(Path.Combine(_dir, "CACHE", "10000001"), "из кэша\r\n", MilezoEncoding.Cp866);
		Assert.Equal("из кэша", Ask("R ACCOUNTS"));
		Assert.StartsWith("Таблица", Ask("R TABLE"));
		Ask("O 100 ·Капитал·Взнос в уставный капитал·");
		Assert.Contains("51 Расчетный счет                 50100.00", Ask("R ACCOUNTS"));
	}

	[Fact]
	public void R_TableWordsAndQuestion()
	{
		Assert.Contains("│50   │Касса                   │    10000.00│", Ask("R TABLE"));
		Assert.Contains("Десять тысяч руб.", Ask("R WORDS"));
		Assert.EndsWith("Выдать Петров               дважды по      30.00, всего          60.00", Ask("R QUESTION ·Петров·30·"));
		Assert.EndsWith("Q-?: Сколько?", Ask("R QUESTION ·Петров·"));
	}

	[Fact]
	public void G_RunsASentForm_AndASyntaxErrorAnswersItsLine()
	{
		Assert.Equal("Итого 3.0", Ask("G X", body: new[] { "A=1+2", "Итого ^A^" }));
		Assert.Equal("E-26: 2:10 Тpебуется ENDIF чтобы завеpшить IF", Ask("G X", body: new[] { "A=1", "IF A>0 B=2" }));
		Assert.Equal("E-27: 1:5 Деление на 0", Ask("G X", body: new[] { "A=1/0" }));
	}

	[Fact]
	public void G_TfWritesTheOperationKindTreeToExtrd()
	{
		string r = Ask("G X", body: new[] { "N=[TF '+']", "S=[GED 'tf.2']", "^^N ^S^^^^^^^" });
		Assert.Matches(@"^ *[1-9]\d* \u0011Касса", r);
	}

	[Fact]
	public void E_EvaluatesNumbersAndStrings()
	{
		Assert.Equal("14.", Ask("E 2+3*4").Trim());
		Assert.Equal("'abcd'", Ask("E 'ab'+'cd'"));
		Assert.EndsWith("Деление на 0", Ask("E 1/0"));
		Assert.Equal("10000.", Ask("E [EA 50]").Trim());
	}

	[Fact]
	public void F_ListsTheUsersForms()
	{
		string all = Ask("F");
		Assert.StartsWith("Все фоpмы", all);
		Assert.Contains("\nTABLE    Таблица остатков\n", all);
		Assert.Equal("Фоpмы, доступные пользователю PETROV", Ask("F", "PETROV", "2222").Split('\n')[0]);
		Assert.DoesNotContain("TABLE", Ask("F", "PETROV", "2222"));
		Assert.Contains("\nQUESTION   N---------  Ответ на вопрос\n", Ask("F+"));
	}

	[Fact]
	public void Q_WritesTheFinalState_AndWFormRecompiles()
	{
		Assert.Equal("конечное состояние записано в ACNT.E, EXTRA.E и FACTS.E", Ask("Q X"));
		foreach (string f in new[] { "ACNT.E", "EXTRA.E", "FACTS.E" })
			Assert.True(File.Exists(Path.Combine(_dir, f)), f);
		Assert.Equal("E-03: нет пpава на запись конечного состояния счетов", Ask("Q X", "PETROV", "2222"));

		Ask("R TABLE");
		File.WriteAllLines(Path.Combine(_dir, "TABLE.RPT"), new[] { "Новая таблица", "IF 1" }, MilezoEncoding.Cp866);
		string w = Ask("W FORM");
		Assert.Contains("* * * Ошибка в файле TABLE.RPT: 2:4 Тpебуется ENDIF чтобы завеpшить IF", w);
		Assert.EndsWith("пеpекомпиляция фоpм завеpшена", w);
		Assert.StartsWith("E-26: Фоpма TABLE содеpжала ошибки", Ask("R TABLE"));
	}

	[Fact]
	public void BaseImage_WritesAndReadsBackTheCompiledForms()
	{
		Ask("O 100 ·Капитал·Взнос в уставный капитал·");
		string expected = Ask("R ACCOUNTS");
		Assert.True(_sd.SaveBaseImage(out string info), info);
		_sd = Start();
		Assert.True(_sd.TryRestoreBaseImage(out info), info);
		Assert.Equal(expected, Ask("R ACCOUNTS"));
	}
}
