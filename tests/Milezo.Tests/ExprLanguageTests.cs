/*
 * Tests for the form language that the R, G and E directives run: operator precedence and types,
 * labels, loops and calls, table drawing, the profiler, and encrypted forms. Run compiles a
 * program from a temp file in CP866 and returns its output lines joined by "|". Eval computes a
 * single expression.
 */
using Milezo.Core;
using Milezo.Core.CompUnit;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Правила языка форм, на которых стоят директивы R, G и E: приоритеты, типы, метки и циклы, таблицы.
/// </summary>
public sealed class ExprLanguageTests : IDisposable
{
	readonly string _file = Path.GetTempFileName();

	public void Dispose() => File.Delete(_file);

	/// <summary>
	/// A compile error comes back as "compile line:pos" followed by the message. Otherwise the
	/// printed lines are joined by "|", and any run error is appended after "|run".
	/// </summary>
	string Run(params string[] lines)
	{
		File.WriteAllLines(_file, lines, MilezoEncoding.Cp866);
		var program = FormCompiler.CompileFile(_file);
		if (program.Error != null)
			return "compile " + program.ErrorLineNum + ":" + program.ErrorPos + program.Error;
		var computer = new Computer(new VarBlock());
		var result = computer.Run(program.Commands);
		return string.Join("|", computer.Lines) + (result.Error != null ? "|run " + result.Error : "");
	}

	static string Eval(string expr) =>
		EvalExpr.Eval(expr, new VarBlock(), true) is var r && r.Error != null ? r.Error : r.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

	[Fact]
	public void Precedence_MultiplicationBindsTighter_AndComparisonsNegate()
	{
		Assert.Equal("14", Eval("2+3*4"));
		Assert.Equal("20", Eval("(2+3)*4"));
		Assert.Equal("-6", Eval("-2*3"));
		// Comparisons give 1 or 0, and "=" binds looser than "%": 7%4 is 3, so the result is 1.
		Assert.Equal("1", Eval("7%4=3"));
		Assert.Equal("1", Eval("3>=3"));
		Assert.Equal("0", Eval("2<>2"));
		Assert.Equal("1", Eval("5 in 1..9"));
	}

	[Fact]
	public void Types_StringsJoinButDoNotMixWithNumbers()
	{
		Assert.Equal("'abcd'", Eval("'ab'+'cd'"));
		// String comparison ignores case.
		Assert.Equal("1", Eval("'Да'='ДА'"));
		Assert.Equal("0:3 Деление на 0", Eval("1/0"));
		Assert.Equal("|run 1:7 Сложение стpоки с числом", Run("X='a'+1"));
		// An unknown function answers without a position, so the message starts with a space.
		Assert.Equal(" Неизвестная функция", Eval("[QQ 1]"));
	}

	[Fact]
	public void LabelsLoopsAndCalls()
	{
		// The caret run and the variable name together set the field width: "^^^^I" is five
		// characters, so numbers print right-aligned in width 5.
		Assert.Equal("    1|    2|    3", Run("FOR I=1 TO 3", "^^^^I", "ENDFOR"));
		Assert.Equal("    3|    2", Run("I=3", "WHILE I>1", "^^^^I", "I=I-1", "ENDWHILE"));
		Assert.Equal("   10", Run("CALL SUB(5)", "^^^^R", "STOP", ":SUB(X)", "R=X*2", "RETURN"));
		Assert.Equal("no", Run("A=1", "IF A>1", "yes", "ELSEIF A<1", "less", "ELSE", "no", "ENDIF"));
		Assert.Equal("|run 1:1 Не найдена метка NOWHERE", Run("GOTO NOWHERE"));
		Assert.Equal("compile 2:3 Тpебуется ENDIF чтобы завеpшить IF", Run("IF 1", "A=1"));
		Assert.Equal("compile 1:7 Еще не было FOR", Run("ENDFOR"));
	}

	[Fact]
	public void Tables_DrawFramesAndCheckTheirUse()
	{
		// Column A is 3 wide, and column B is 5 wide with 2 decimals, so 1.5 prints as " 1.50".
		Assert.Equal("┌───┬─────┐|│ A │  B  │|├───┼─────┤|│x  │ 1.50│|└───┴─────┘",
			Run("[table 'open','t']", "[table 'column','t','A',3]", "[table 'column','t','B',5,2]",
				"[table 'header','t']", "[table 'row','t','x',1.5]", "[table 'close','t']"));
		Assert.Equal("|run 1:19 Таблица с указанным именем не открыта", Run("[table 'close','q']"));
		// A table still open when the program ends is a run error.
		Assert.EndsWith("Таблица не закрыта", Run("[table 'open','t']"));
	}

	[Fact]
	public void Profiler_ResetClearsTheTicksRestoredIntoFreshPrograms()
	{
		File.WriteAllLines(_file, new[] { "A=1" }, MilezoEncoding.Cp866);
		// Programs are keyed by name and a flag, and each maps to its compiled command nodes,
		// whose ProfileTicks the profiler reads and writes.
		var programs = new Dictionary<(string, bool), IReadOnlyList<CmdNode>> { [("X", false)] = FormCompiler.CompileFile(_file).Commands };
		programs[("X", false)][0].ProfileTicks = 7;
		using var profiler = new ServerProfiler(Path.GetTempPath());
		var snapshot = profiler.Capture(programs, null);
		// The programs are replaced by a fresh compile, as after recompilation. Restore then
		// copies the captured 7 ticks into the new nodes.
		programs[("X", false)] = FormCompiler.CompileFile(_file).Commands;
		profiler.Restore(snapshot, programs, null);
		// Reset must clear the ticks that Restore placed into the fresh nodes, leaving 0.
		profiler.Reset();
		Assert.Equal(0, programs[("X", false)][0].ProfileTicks);
	}

	[Fact]
	public void EncryptedForm_AnswersTheMissingKeyError()
	{
		// An "EN.." line after the title marks an encrypted form, which cannot compile without its
		// key resource.
		File.WriteAllBytes(_file, MilezoEncoding.Cp866.GetBytes("Форма\r\nEN.. Зашифровано.\r\n0000AB\r\n"));
		Assert.Equal("Не найден ресурс RptEnigma.key.", FormCompiler.CompileFile(_file).Error);
	}
}
