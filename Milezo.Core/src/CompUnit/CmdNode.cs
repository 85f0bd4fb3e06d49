namespace Milezo.Core.CompUnit;

/// <summary>
/// Одна команда скомпилированной программы языка форм (ExprCompiler/FormCompiler пишут,
/// Computer исполняет, образ базы сохраняет). Класс, а не структура: узел служит ключом
/// по ссылке и накапливает счётчики профилировщика.
/// </summary>
public sealed class CmdNode
{
	/// <summary>Код команды.</summary>
	public char Cmd;
	/// <summary>Строка и позиция в исходном тексте (для сообщений об ошибках).</summary>
	public int SrcLine;
	public int SrcPos;
	/// <summary>Номер исходного файла.</summary>
	public byte SrcFile;
	/// <summary>Числовой литерал.</summary>
	public double Rdb;
	/// <summary>Имя переменной (две буквы).</summary>
	public char C1;
	public char C2;
	/// <summary>Номер встроенной функции.</summary>
	public int NFun;
	/// <summary>Строковый литерал.</summary>
	public string Ps = "";
	/// <summary>Метка или имя папки/поля.</summary>
	public string Ls = "";
	/// <summary>Число аргументов.</summary>
	public int M;
	// операнды свёрнутых команд
	public char Varia1C1;
	public char Varia1C2;
	public char Varia2C1;
	public char Varia2C2;
	public double Double1;
	public int Int1;
	public int Int2;
	public string String1 = "";
	/// <summary>Индекс следующей команды «!» в цепочке условий; -1 — нет.</summary>
	public int NextIfIndex = -1;

	// счётчики профилировщика (ServerProfiler)
	public long ProfileTicks;
	public long ProfileCoefficientTicks;
	public bool ProfileObserved;
	public bool ProfileIsLibrary;
}

/// <summary>
/// Скомпилированная форма: команды, ошибка компиляции и признаки зависимости от данных.
/// </summary>
public sealed class FormProgram
{
	public IReadOnlyList<CmdNode> Commands { get; init; } = Array.Empty<CmdNode>();
	public string? Error { get; init; }
	public int ErrorLineNum { get; init; }
	public int ErrorPos { get; init; }
	public bool DependMF { get; init; }
	public bool DependML { get; init; }
	public bool DependDF { get; init; }
	public bool DependDL { get; init; }
	public bool DependCT { get; init; }
	public bool DependUser { get; init; }
	public bool DependGed { get; init; }
	public bool DependSed { get; init; }
	public int SkippedStatements { get; init; }
	public IReadOnlyList<int> SkippedLines { get; init; } = Array.Empty<int>();
}

/// <summary>
/// Итог исполнения программы: значение вершины стека или ошибка с её местом.
/// </summary>
public sealed class ComputerResult
{
	public double DoubleValue { get; init; }
	public string StringValue { get; init; } = "";
	public string? Error { get; init; }
	public int ErrorPos { get; init; }
	public int ErrorLineNum { get; init; }
}
