/*
 * Runs a compiled command list as a stack machine. RunCore walks the CmdNode entries with a
 * program counter and dispatches on each node's Cmd character. Each command pushes, pops, combines
 * or stores values, jumps to labels, calls or returns from procedures, or writes output. Numbered
 * built-ins go through EvalFun, which passes unknown numbers to EvalFunAccounting for account,
 * fact and extra-store queries, and EvalTable drives named table renderers. Output goes to _line
 * and _lines unless a redirect or document stream is set. Answers feed the question commands; when
 * none are left, output is cleared and a "Q-" error or a menu stop ends the run.
 */
namespace Milezo.Core.CompUnit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Milezo.Core.Accounting;
using Milezo.Core.Trees;
using Milezo.Core.Journal;
using Milezo.Core.Box;

/// <summary>
/// Interpreter state lives in instance fields. RunCore resets the stack, loop, call, parameter,
/// array and table state, but output buffers, Answers, CurAnswer, LongRest, FunResult,
/// OutputCleared and StoppedByQuestionMenu carry over from one call to the next.
/// </summary>
public sealed class Computer
{
	/// <summary>
	/// Most error texts begin with a space; ErrorState.Report adds a space only when a message
	/// lacks one, so both forms come out as "line:pos message".
	/// </summary>
	private const string AddStringToNumber = " Сложение стpоки с числом";
	private const string DivisionByZero = " Деление на 0";
	private const string NonNumeric = " Нечисловое значение в аpифметической опеpации";
	private const string NonString = " Это выpажение должно выдавать стpоку, а не число";
	private const string IncompatibleTypes = " Ошибка пpисваивания типов выpажений";
	private const string TooBig = "Ошибка пpеобpазования к целому ( число > 2147483647 )";
	private const string VarHasNoValue1 = " Пеpеменная ";
	private const string VarHasNoValue2 = " еще не имеет значения";
	private const string LabelNotFound = " Не найдена метка ";
	private const string PosOutOfString = "Указанная позиция вне пpеделов стpоки";
	/// <summary>
	/// The stack array gets StackLimit + 1 slots because pushes use ++top starting from 0, so slot
	/// 0 is never the target of a push.
	/// </summary>
	private const int StackLimit = 72;
	/// <summary>
	/// Equality tolerance for '=' and the fused '¢' test: 0.300001 and 0.3 differ by 1e-06, which
	/// is below 1e-05, so they compare equal.
	/// </summary>
	private const double Delta = 1e-05;
	/// <summary>
	/// Truth threshold: NOT, AND, OR, the '"' condition, function 93 and the jump-if-false command
	/// treat a magnitude of about 1e-06 or less as zero.
	/// </summary>
	private const double Epsilon = 1e-06;
	private const string MonthLessZero = " Номеp месяца меньше 0";
	private const string MonthOverPeriod = " Номеp месяца выше гpаницы отчетного пеpиода";
	private const string ParamOutOfRange = " Номеp паpаметpа вне диапазона 1..10";
	private const string AaAsNotForSubaccounts = " Функции AA и AS пpименимы к счетам, а не субсчетам";
	private const string BpEpOnlySubaccounts = " Функции BP и EP пpиложимы только к субсчетам";
	private const string SubaccountNumBelowOne = "Номеp субсчета меньше 1";
	private const string NoSubaccounts1 = " Счет ";
	private const string NoSubaccounts2 = " не имеет субсчетов";
	private const string NoSuchSubaccount = " Нет субсчета с таким номеpом";
	private const string SetPlusOnlyPercentInForms = " Функции SET и PLUS пpименимы в отчетных фоpмах только в сочетании со счетом %";
	private const string SetPlusNoPercentInCoefficients = " Функции SET и PLUS в файлах-коэффицентах не должны сочетаться со счетом %";
	private const string PlusIncompatible = " Несовместимые типы слагаемых в функции PLUS";
	private const string FactOnlyInCoefficients = " Диpектива FACT пpименима только в файлах-коэффициентах";
	/// <summary>
	/// Marks "argument not given" in BP and EP: parMe1 and parMe2 start here, and only a popped
	/// plain number replaces them.
	/// </summary>
	private const double MegaValue = 1e+30;

	private readonly VarBlock _vars;
	public string UserName { get; set; } = "";
	public string LongRest = "";   // остаток длинной строки для следующего вывода
	/// <summary>
	/// Procedure result: 'd' moves the stack top here, 'D' pushes it back and 'z' resets it to zero
	/// and an empty string.
	/// </summary>
	public ValueTuple<double, string> FunResult = (0.0, "");
	/// <summary>
	/// Prepared answers consumed in order; CurAnswer is 1-based, so Answers[CurAnswer - 1] is the
	/// next one, and CurAnswer &gt; Answers.Count means none are left.
	/// </summary>
	public List<string> Answers { get; } = new();
	public int CurAnswer { get; private set; } = 1;
	public AccountTree? Accounts { get; set; }
	public AccountingRuntime? Accounting { get; set; }
	public IReadOnlyDictionary<string, string>? RequestContext { get; set; }
	/// <summary>
	/// Callbacks for functions 96, 98 and 97; when one is unset, 96 yields the text "I/O error" and
	/// 98 and 97 yield 0.
	/// </summary>
	public Func<string, string>? JournalQuery { get; set; }
	public Func<string, double>? UsersToExtrd { get; set; }
	public Func<string, double>? RulesToExtrd { get; set; }
	/// <summary>
	/// When false, every question command reports an error instead of reading Answers.
	/// </summary>
	public bool InputAllowed { get; set; } = true;
	/// <summary>
	/// Pushed unchanged by functions 51 and 52.
	/// </summary>
	public string ServerFilter1 { get; set; } = "";
	public string ServerFilter2 { get; set; } = "";
	/// <summary>
	/// Open [table] renderers keyed by name, ignoring case; a table still open when the program
	/// ends turns into an error at its OPEN node.
	/// </summary>
	private readonly Dictionary<string, ActiveTable> _tables =
		new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Slot number of the most recent 'm' command; 'M' refuses a slot above it.
	/// </summary>
	private int _lastParam = 0;
	/// <summary>
	/// Rounded MC and DC captured once at the start of RunCore; SET, PLUS and the SET read in
	/// function 62 use these, so later changes to MC or DC during the run do not affect them.
	/// </summary>
	private int _mcInt;
	private int _dcInt;
	/// <summary>
	/// Parameter slots indexed directly by cc.NFun; 'm' fills them and 'M' copies them into locals.
	/// </summary>
	private readonly ValueTuple<double, string>[] _params = new ValueTuple<double, string>[33];
	/// <summary>
	/// State of the single active account loop: _loopStartPC is the index of the opening '#' node,
	/// _loopList the subaccounts and _loopIdx the current one. A value of -1 means no loop, and a
	/// second loop cannot start while one is active.
	/// </summary>
	private int _loopStartPC = -1;
	private string _loopName = "";
	private IReadOnlyList<AccountNode>? _loopList;
	private int _loopIdx = 0;
	/// <summary>
	/// The current line and the finished lines of output; both are written only while neither
	/// stream is set.
	/// </summary>
	private readonly StringBuilder _line = new();
	private readonly List<string> _lines = new();
	/// <summary>
	/// Return addresses pushed by 'c' and popped by 'u'.
	/// </summary>
	private readonly List<int> _callStack = new();
	/// <summary>
	/// Saved variable values for procedure locals and parameters; 'c' pushes an entry whose first
	/// char is a space as a frame marker, and 'u' restores entries back to that marker.
	/// </summary>
	private readonly List<ValueTuple<char, char, double, string>> _varStack = new();
	/// <summary>
	/// Sparse arrays named by one char; reading index 0 returns the highest index written so far.
	/// </summary>
	private readonly Dictionary<char, FormArray> _arrays = new();
	/// <summary>
	/// Jump target set by '!' for a failing '"' condition; while it is -1 a false condition jumps
	/// to the end of the program.
	/// </summary>
	private int _nextIf = -1;
	private StackElem[] _stack = Array.Empty<StackElem>();
	private int _top = 0;
	/// <summary>
	/// Set by 'º' so that a missing account pushes an element with no account instead of failing;
	/// function 47 reads that element and clears the flag.
	/// </summary>
	private bool _exPrecaution = false;
	/// <summary>
	/// WriteOut and WriteLineOut prefer the redirect stream opened by '\\', then the document
	/// stream, and use the in-memory buffers only when both are null.
	/// </summary>
	private Stream? _redirStream = null;
	private Stream? _documentStream = null;
	/// <summary>
	/// Number-format flags as they were at the start of RunCore; 'Ã' puts both back.
	/// </summary>
	private bool _savedComma, _savedFullAcc;
	/// <summary>
	/// When not null, RunCore appends one line per executed command with pc, command, function
	/// number, label, stack top and source position.
	/// </summary>
	public List<string>? Trace;
	// ── Кэш меток ──
	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
		IReadOnlyList<CmdNode>, Dictionary<CmdNode, int>> _labelCaches = new();
	private static Dictionary<CmdNode, int> LabelCacheOf(IReadOnlyList<CmdNode> prog) =>
		_labelCaches.GetValue(prog, _ => new Dictionary<CmdNode, int>());

	public Computer(VarBlock vars)
	{
		_vars = vars;
	}

	public IReadOnlyList<string> Lines => _lines;
	public string CurrentLine => _line.ToString();
	/// <summary>
	/// Stream output is encoded with MilezoEncoding.Cp866 and each LF becomes CR LF; memory output
	/// is appended to _line unchanged.
	/// </summary>
	private void WriteOut(string s)
	{
		if (_redirStream != null)
		{
			WriteTextTranslated(_redirStream, MilezoEncoding.Cp866.GetBytes(s));
			return;
		}
		if (_documentStream != null)
		{
			WriteTextTranslated(_documentStream, MilezoEncoding.Cp866.GetBytes(s));
			return;
		}
		_line.Append(s);
	}
	/// <summary>
	/// Ends a line: streams receive CR LF bytes, while in memory the current line moves into _lines
	/// and _line starts empty.
	/// </summary>
	private void WriteLineOut()
	{
		if (_redirStream != null)
		{
			_redirStream.WriteByte(13);
			_redirStream.WriteByte(10);
			return;
		}
		if (_documentStream != null)
		{
			_documentStream.WriteByte(13);
			_documentStream.WriteByte(10);
			return;
		}
		_lines.Add(_line.ToString());
		_line.Clear();
	}
	/// <summary>
	/// Used only while no redirect stream is open, since WriteOut checks the redirect first.
	/// </summary>
	public void SetDocumentOutput(Stream stream) => _documentStream = stream;
	/// <summary>
	/// Writes the bytes in runs between LF bytes and emits CR LF for each LF; e.g. the bytes of
	/// "A\nB" go out as A, 13, 10, B. A CR already before the LF stays, which gives CR CR LF.
	/// </summary>
	private static void WriteTextTranslated(Stream stream, byte[] bytes)
	{
		int segStart = 0;
		for (int i = 0; i < bytes.Length; i++)
		{
			if (bytes[i] != 10)
				continue;
			if (i > segStart)
				stream.Write(bytes, segStart, i - segStart);
			stream.WriteByte(13);
			stream.WriteByte(10);
			segStart = i + 1;
		}
		if (segStart < bytes.Length)
			stream.Write(bytes, segStart, bytes.Length - segStart);
	}

	public static ComputerResult Run(IReadOnlyList<CmdNode> prog, VarBlock vars) => new Computer(vars).Run(prog);
	/// <summary>
	/// The finally block closes a redirect file even when RunCore throws.
	/// </summary>
	public ComputerResult Run(IReadOnlyList<CmdNode> prog)
	{
		try { return RunCore(prog); }
		finally { _redirStream?.Dispose(); _redirStream = null; }
	}

	/// <summary>
	/// Resets per-run state, then executes nodes until pc passes the end, 'x' runs, a question menu
	/// stops the run or an error is reported. Any error returns at once with its text and source
	/// position and no value.
	/// </summary>
	private ComputerResult RunCore(IReadOnlyList<CmdNode> prog)
	{
		var err = new ErrorState();

		// Each run starts with a fresh stack; top 0 means empty.
		_stack = new StackElem[StackLimit + 1]; _top = 0;
		_loopStartPC = -1; _loopName = ""; _loopList = null; _loopIdx = 0;
		_lastParam = 0;
		_varStack.Clear();
		_callStack.Clear();
		_arrays.Clear();
		_tables.Clear();
		_exPrecaution = false;
		_savedComma = CommaNumbersMode;
		_savedFullAcc = FullAccuracyMode;
		Accounting?.Facts.Rewind();
		_mcInt = PasOps.Round32(_vars.GetR('M', 'C'));
		_dcInt = PasOps.Round32(_vars.GetR('D', 'C'));

		// The loop uses local copies of the stack and top and passes top by ref to helpers; _top
		// is never written back.
		StackElem[] stack = _stack;
		int top = _top;

		err.error = null;
		err.errorPos = 0; err.errorLineNum = 0;
		int pc = 0;
		while (pc < prog.Count)
		{
			// pc is advanced before dispatch, so inside a case it already points at the next node;
			// jumps set pc to the label's index + 1 so execution resumes after the ':' node.
			CmdNode cc = prog[pc++];
			if (Trace != null)
				Trace.Add($"pc={pc - 1} cmd={(int)cc.Cmd}'{cc.Cmd}' nf={cc.NFun} ls='{cc.Ls}' top={top} line={cc.SrcLine}({cc.SrcFile}) r={stack[top].R} s='{(top > 0 ? stack[top].St : "")}'");
			switch (cc.Cmd)
			{
				// 'r' pushes a numeric constant with empty text.
				case 'r':
					stack[++top] = new StackElem(cc.Rdb, "");
					break;
				// 'L' pushes a string literal.
				case 'L':
					stack[++top] = new StackElem(SuperValue.V, cc.Ps);
					break;
				// 'v' pushes both the number and the text of the variable C1C2.
				case 'v':
					stack[++top] = new StackElem(_vars.GetR(cc.C1, cc.C2), _vars.GetS(cc.C1, cc.C2));
					break;
				// Store pops the top into the variable and keeps both its number and its text.
				case 's':
					_vars.Set(cc.C1, cc.C2, stack[top].R, stack[top].St); top--;
					break;
				// A literal that is a single LF ends the output line; any other text is written as
				// is.
				case 'p':
					if (cc.Ps.Length == 1 && cc.Ps[0] == '\n') WriteLineOut();
					else WriteOut(cc.Ps);
					break;
				case '\\':  // переопределение файла вывода
					// A blank variable name closes the redirect, so output returns to the document
					// stream or to memory.
					if (cc.C1 == ' ') { _redirStream?.Dispose(); _redirStream = null; break; }
					// The file name must come from a variable holding a string-kind value.
					if (!SuperValue.Is(_vars.GetR(cc.C1, cc.C2)))
					{ err.Report(VarHasNoValue1 + cc.C1 + cc.C2 + "должна иметь не числовое, а стpоковое значение", cc); break; }
					{
						string fileName = _vars.GetS(cc.C1, cc.C2);
						try
						{
							_redirStream?.Dispose();
							// NFun 0 creates or truncates the file; any other value appends to it.
							_redirStream = new FileStream(ResolveDataPath(fileName), cc.NFun == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write);
						}
						catch (IOException) when (cc.NFun != 0)
						{
							// If opening for append fails with an IOException, a second attempt
							// creates the file.
							try
							{
								_redirStream = new FileStream(ResolveDataPath(fileName), FileMode.Create, FileAccess.Write);
							}
							catch (IOException) { err.Report(" Не могу откpыть файл \"" + fileName + "\"", cc); }
							catch (UnauthorizedAccessException) { err.Report(" Не могу откpыть файл \"" + fileName + "\"", cc); }
						}
						catch (IOException) { err.Report(" Не могу откpыть файл \"" + fileName + "\"", cc); }
						catch (UnauthorizedAccessException) { err.Report(" Не могу откpыть файл \"" + fileName + "\"", cc); }
					}
					break;
				case 'P':
					PrintVar(cc, err.Report);
					break;
				// Goto finds the label once per node and caches it; an unknown label reports
				// LabelNotFound.
				case 'g':
				{
					var cache = LabelCacheOf(prog);
					if (!cache.TryGetValue(cc, out int lbl))
					{
						lbl = FindLabel(prog, cc.Ls);
						if (lbl < 0) { err.Report(LabelNotFound + cc.Ls, cc); break; }
						cache[cc] = lbl;
					}
					pc = lbl + 1; break;
				}
				// Call saves the return pc and pushes a frame marker on _varStack, so locals set
				// up by 'V' or 'M' after entry are restored by 'u'.
				case 'c':
				{
					var cache = LabelCacheOf(prog);
					if (!cache.TryGetValue(cc, out int lbl))
					{
						lbl = FindLabel(prog, cc.Ls);
						if (lbl < 0) { err.Report(LabelNotFound + cc.Ls, cc); break; }
						cache[cc] = lbl;
					}
					_callStack.Add(pc);
					_varStack.Add((' ', ' ', 0, ""));
					pc = lbl + 1; break;
				}
				// A return with an empty call stack reports an empty message, which still carries
				// the source position.
				case 'u':
					if (_callStack.Count == 0) { err.Report("", cc); break; }
					pc = _callStack[_callStack.Count - 1]; _callStack.RemoveAt(_callStack.Count - 1);
					// Restores saved variables newest first until the marker, then drops the
					// marker; a variable saved twice in one frame ends up with its oldest value.
					while (_varStack.Count > 0 && _varStack[_varStack.Count - 1].Item1 != ' ')
					{
						var (c1v, c2v, rv, sv) = _varStack[_varStack.Count - 1]; _varStack.RemoveAt(_varStack.Count - 1);
						_vars.Set(c1v, c2v, rv, sv);
					}
					if (_varStack.Count > 0) _varStack.RemoveAt(_varStack.Count - 1);
					break;
				// Exit ends the loop the normal way, so the open-table check and the result still
				// follow.
				case 'x': pc = prog.Count; break;
				case 'z': FunResult = (0.0, ""); break;
				case 'd': FunResult = (stack[top].R, stack[top].St); top--; break;
				// Reads the next answer into a variable. With no answers left it clears output and
				// reports "Q-?:" with the prompt, which ErrorState keeps without a position
				// prefix.
				case '?':
					if (!InputAllowed) { err.Report("", cc); break; }
					if (CurAnswer > Answers.Count)
					{
						Cro(); err.Report("Q-?: " + cc.Ps, cc);
					}
					else
					{
						string ans = Answers[CurAnswer - 1]; CurAnswer++;
						// ValPas accepts an empty string as 0 but rejects a single space, so this
						// maps an empty answer to text instead of the number 0.
						if (ans == "") ans = " ";
						double v = ValPas(ans, out bool ok);
						// Target '$' maps to variable A@, the same one PrintVar prints for '$'.
						if (cc.C1 == '$') _vars.Set('A', '@', ok ? v : SuperValue.V, ans);
						else _vars.Set(cc.C1, cc.C2, ok ? v : SuperValue.V, ans);
					}
					break;
				case 'y': top--; break;
				// Adds two numbers, or joins two non-empty strings with the left operand first (s2
				// + s1), e.g. "ab" then "cd" gives "abcd". A mix of kinds, or an empty string
				// operand, reports AddStringToNumber.
				case '+':
					{
						double r1 = stack[top].R; string s1 = stack[top--].St;
						double r2 = stack[top].R; string s2 = stack[top].St;
						if (!SuperValue.Is(r1) && !SuperValue.Is(r2)) stack[top] = new StackElem(r1 + r2, "");
						else if (SuperValue.Is(r1) && SuperValue.Is(r2) && s2 != "" && s1 != "") stack[top] = new StackElem(SuperValue.V, s2 + s1);
						else err.Report(AddStringToNumber, cc);
						break;
					}
				case '*':
					{
						// Each operand is checked before use; a failed check ends the run, so the
						// partly popped stack is never read again.
						double r1 = stack[top].R;
						if (SuperValue.Is(r1)) { err.Report(NonNumeric, cc); break; }
						top--; double r2 = stack[top].R;
						if (SuperValue.Is(r2)) { err.Report(NonNumeric, cc); break; }
						stack[top] = new StackElem(r1 * r2, ""); break;
					}
				// Subtracts the top from the value below it: pushing 5 then 3 gives 5 - 3 = 2.
				case '-':
					{
						double r1 = stack[top].R;
						if (SuperValue.Is(r1)) { err.Report(NonNumeric, cc); break; }
						top--; double r2 = stack[top].R;
						if (SuperValue.Is(r2)) { err.Report(NonNumeric, cc); break; }
						stack[top] = new StackElem(r2 - r1, "");
						break;
					}
				case '^':
					{
						double r1 = stack[top].R;
						if (SuperValue.Is(r1)) { err.Report(NonNumeric, cc); break; }
						stack[top] = new StackElem(-r1, ""); break;
					}
				// A divisor with a magnitude below 1e-12 counts as zero; this is checked before
				// the dividend's kind is checked.
				case '/':
					{
						double r1 = stack[top].R;
						if (SuperValue.Is(r1)) { err.Report(NonNumeric, cc); break; }
						top--;
						if (Math.Abs(r1) < 1e-12) { err.Report(DivisionByZero, cc); break; }
						double r2 = stack[top].R;
						if (SuperValue.Is(r2)) { err.Report(NonNumeric, cc); break; }
						stack[top] = new StackElem(r2 / r1, ""); break;
					}
				// Replaces the top with 1 when its magnitude is under Epsilon and with 0
				// otherwise.
				case '~':  // NOT
					{
						double r1 = stack[top].R;
						if (SuperValue.Is(r1)) { err.Report(NonNumeric, cc); break; }
						stack[top] = new StackElem(Math.Abs(r1) < Epsilon ? 1 : 0, ""); break;
					}
				// Both operands become booleans by |x| >= Epsilon, and the result is 1 or 0.
				case '&': case '|':
					{
						double r1 = stack[top].R;
						top--;
						double r2 = stack[top].R;
						if (SuperValue.Is2(r1, r2)) { err.Report(NonNumeric, cc); break; }
						bool b1 = Math.Abs(r1) >= Epsilon, b2 = Math.Abs(r2) >= Epsilon;
						stack[top] = new StackElem(cc.Cmd == '&' ? (b1 && b2 ? 1 : 0) : (b1 || b2 ? 1 : 0), ""); break;
					}
				// Works on rounded integers after rejecting operands outside ±2147483647. The sign
				// follows the dividend as with the C# % operator, e.g. -7 % 3 gives -1.
				case '%':
					{
						double x1 = stack[top].R;
						top--;
						double x2 = stack[top].R;
						if (SuperValue.Is2(x1, x2)) { err.Report(NonNumeric, cc); break; }
						if (x1 < -2.147483647e9 || x1 > 2.147483647e9 || x2 < -2.147483647e9 || x2 > 2.147483647e9)
						{
							err.Report(TooBig, cc);
							break;
						}
						long i1 = PasOps.Round(x1), i2 = PasOps.Round(x2);
						if (i1 == 0)
						{
							err.Report(DivisionByZero, cc);
							break;
						}
						stack[top] = new StackElem(i2 % i1, "");
						break;
					}
				// Both operands must be of the same kind. Strings compare by CP866 bytes and
				// numbers directly, with the left operand in s2 and r2; the result is 1 or 0.
				case '<':
				case '>':
					{
						double r1 = stack[top].R; string s1 = stack[top--].St;
						double r2 = stack[top].R; string s2 = stack[top].St;
						if (SuperValue.Is(r1))
						{
							if (!SuperValue.Is(r2)) { err.Report(IncompatibleTypes, cc); break; }
							int c = CompareStringsBytes(s2, s1);
							stack[top] = new StackElem(cc.Cmd == '>' ? (c > 0 ? 1 : 0) : (c < 0 ? 1 : 0), ""); break;
						}
						else
						{
							if (SuperValue.Is(r2)) { err.Report(IncompatibleTypes, cc); break; }
							stack[top] = new StackElem(cc.Cmd == '>' ? (r2 > r1 ? 1 : 0) : (r2 < r1 ? 1 : 0), ""); break;
						}
					}
				// Two non-empty strings compare with RupCompare.EqStrRup. Every other pair,
				// including a string against a number, compares the number parts within Delta, so
				// this case never reports a type error.
				case '=':
					{
						double r1 = stack[top].R; string s1 = stack[top--].St;
						double r2 = stack[top].R; string s2 = stack[top].St;
						if (SuperValue.Is(r1) && SuperValue.Is(r2) && s1 != "" && s2 != "")
						{
							stack[top] = new StackElem(Journal.RupCompare.EqStrRup(s2, s1) ? 1 : 0, "");
							break;
						}
						stack[top] = new StackElem(Math.Abs(r2 - r1) < Delta ? 1 : 0, "");
						break;
					}
				// Pops the upper bound x1 and the lower bound x2, then tests x3 in place; e.g. x3
				// = 5, x2 = 1, x1 = 10 gives 1.
				case 'i':  // IsBetween: x2<=x3<=x1
					{
						double x1 = stack[top--].R, x2 = stack[top--].R, x3 = stack[top].R;
						if (SuperValue.Is2(x1, x2) || SuperValue.Is(x3)) { err.Report(NonNumeric, cc); break; }
						stack[top] = new StackElem((x3 < x2 || x3 > x1) ? 0 : 1, "");
						break;
					}
				// The fused commands below act on the variable Varia1C1/Varia1C2 directly: 0x82
				// adds Double1 and 0x83 subtracts it, keeping the variable's text; a string-kind
				// variable is refused.
				case '\u0082':
					if (SuperValue.Is(_vars.GetR(cc.Varia1C1, cc.Varia1C2))) { err.Report(NonNumeric, cc); break; }
					{
						double rr = _vars.GetR(cc.Varia1C1, cc.Varia1C2) + cc.Double1;
						_vars.Set(cc.Varia1C1, cc.Varia1C2, rr, _vars.GetS(cc.Varia1C1, cc.Varia1C2));
					}
					break;
				case '\u0083':
					if (SuperValue.Is(_vars.GetR(cc.Varia1C1, cc.Varia1C2)))
					{ err.Report(NonNumeric, cc); break; }
					{
						double rr = _vars.GetR(cc.Varia1C1, cc.Varia1C2) - cc.Double1;
						_vars.Set(cc.Varia1C1, cc.Varia1C2, rr, _vars.GetS(cc.Varia1C1, cc.Varia1C2));
					}
					break;
				// Copies both parts of the first variable into the second.
				case '\u0084':
					_vars.Set(cc.Varia2C1, cc.Varia2C2, _vars.GetR(cc.Varia1C1, cc.Varia1C2), _vars.GetS(cc.Varia1C1, cc.Varia1C2));
					break;
				// Sets a numeric constant and clears the text.
				case '\u0085':
					_vars.Set(cc.Varia1C1, cc.Varia1C2, cc.Double1, "");
					break;
				// Pushes the variable's text with String1 appended (0x86) or prepended (0x87); the
				// variable itself is unchanged.
				case '\u0086': case '\u0087':
					if (!SuperValue.Is(_vars.GetR(cc.Varia1C1, cc.Varia1C2)))
					{ err.Report(AddStringToNumber, cc); break; }
					{
						string old = _vars.GetS(cc.Varia1C1, cc.Varia1C2);
						stack[++top] = new StackElem(SuperValue.V, cc.Cmd == '\u0086' ? old + cc.String1 : cc.String1 + old);
					}
					break;
				// Sets the variable to the string constant String1.
				case '\u0089':
					_vars.Set(cc.Varia1C1, cc.Varia1C2, SuperValue.V, cc.String1);
					break;
				// Pushes a substring of a string-kind variable through PasOps.Copy(Int1, Int2); a
				// numeric variable reports an empty message.
				case '\u0088':
					if (!SuperValue.Is(_vars.GetR(cc.Varia1C1, cc.Varia1C2)))
					{ err.Report("", cc); break; }
					stack[++top] = new StackElem(SuperValue.V, PasOps.Copy(_vars.GetS(cc.Varia1C1, cc.Varia1C2), cc.Int1, cc.Int2));
					break;
				// Compares a variable with Double1 and pushes 1 or 0: 0xA0 tests greater, '¡' less
				// and '¢' equal within Delta. Only '¢' accepts a string-kind variable, and it
				// gives 0 for one.
				case '\u00A0': case '¡': case '¢':
					{
						double vR = _vars.GetR(cc.Varia1C1, cc.Varia1C2);
						if (SuperValue.Is(vR) && cc.Cmd != '¢')
						{ err.Report(IncompatibleTypes, cc); break; }
						double rc = cc.Cmd == '\u00A0'
							? (vR > cc.Double1 ? 1 : 0)
							: cc.Cmd == '¡'
								? (vR < cc.Double1 ? 1 : 0)
								: (!SuperValue.Is(vR) && Math.Abs(vR - cc.Double1) < Delta ? 1 : 0);
						stack[++top] = new StackElem(rc, "");
						break;
					}
				// Pushes 1 when the variable is string-kind and matches String1 by EqStrRup; '¤'
				// pushes the exact negation.
				case '£':
					{
						double rr = SuperValue.Is(_vars.GetR(cc.Varia1C1, cc.Varia1C2)) && Journal.RupCompare.EqStrRup(_vars.GetS(cc.Varia1C1, cc.Varia1C2), cc.String1) ? 1 : 0;
						stack[++top] = new StackElem(rr, "");
						break;
					}
				case '¤':
					{
						double rr = (!SuperValue.Is(_vars.GetR(cc.Varia1C1, cc.Varia1C2)) || !Journal.RupCompare.EqStrRup(_vars.GetS(cc.Varia1C1, cc.Varia1C2), cc.String1)) ? 1 : 0;
						stack[++top] = new StackElem(rr, "");
						break;
					}
				// Jump-if-false: pops the condition and jumps to the label only when its magnitude
				// is at most Epsilon; a true value falls through.
				case '\u009A':
				{
					double rr = stack[top--].R;
					if (Math.Abs(rr) <= Epsilon)
					{
						int target = ResolveLabel(prog, cc);
						if (target < 0) { err.Report(LabelNotFound + cc.Ls, cc); break; }
						pc = target + 1;
					}
					break;
				}
				// Pushes the account node named in Ls; after 'º' a missing account pushes an
				// element with no account instead of failing.
				case 'a':
				{
					AccountNode? nd = Accounts?.Find(cc.Ls);
					if (nd == null && !_exPrecaution) { err.Report(" Счет \"" + cc.Ls + "\" отсутствует", cc); break; }
					stack[++top] = new StackElem(nd!);
					break;
				}
				// Lets the next missing-account lookup succeed with an empty element.
				case 'º': _exPrecaution = true; break;
				case '¹': stack[++top] = new StackElem(SuperValue.V, cc.Ls); break;
				// Records where the next failing '"' condition jumps.
				case '!': _nextIf = cc.NextIfIndex; break;
				// The top must be a plain number, not a string or an account. A false value jumps
				// to the target set by the last '!', or to the end when none is set.
				case '"':
					{
						double r1 = stack[top].R;
						if (SuperValue.Is(r1) || stack[top].Acc != null) { err.Report(NonNumeric, cc); break; }
						top--;
						if (Math.Abs(r1) < Epsilon)
						{
							pc = _nextIf >= 0 ? _nextIf : prog.Count;
						}
						break;
					}
				// The account name comes from the variable named after the first char of Ls, cut
				// to 10 chars and stripped of spaces. A leading '@' sends the rest through
				// Accounting.AlfaFun; an empty name or a missing account is an error unless 'º'
				// ran.
				case 'µ':
				{
					string star = ResolveStarName(cc.Ls);
					if (star.Length > 0 && star[0] == '@')
						star = Accounting?.AlfaFun(star[1..]) ?? "";
					AccountNode? nd = star.Length > 0 ? Accounts?.Find(star) : null;
					if (nd == null && !_exPrecaution) { err.Report(" Счет \"" + cc.Ls + "\" отсутствует", cc); break; }
					stack[++top] = new StackElem(nd!);
					break;
				}
				// Only "$D", "$K" and "$P" select a name, from DollarDebet, DollarCredit and
				// DollarParameter. Any other text gives an empty name and so a missing-account
				// error unless 'º' ran.
				case '¶':
				{
					string dep = Trunc10Despace(cc.Ls);
					if (dep == "$D")
					{ dep = Accounting?.DollarDebet ?? ""; }
					else if (dep == "$K")
					{ dep = Accounting?.DollarCredit ?? ""; }
					else if (dep == "$P")
					{ dep = Accounting?.DollarParameter ?? ""; }
					else { dep = ""; }
					// The name is cut to 10 chars before the '@' check.
					if (dep.Length > 10) dep = dep[..10];
					if (dep.Length > 0 && dep[0] == '@')
						dep = Accounting?.AlfaFun(dep[1..]) ?? "";
					AccountNode? nd = dep.Length > 0 ? Accounts?.Find(dep) : null;
					if (nd == null && !_exPrecaution) { err.Report(" Счет \"" + cc.Ls + "\" отсутствует", cc); break; }
					stack[++top] = new StackElem(nd!);
					break;
				}
				// A literal name in Ls, cut to 10 chars, with the same '@' handling.
				case '·':
				{
					string dep = cc.Ls.Length > 10 ? cc.Ls[..10] : cc.Ls;
					if (dep.Length > 0 && dep[0] == '@')
						dep = Accounting?.AlfaFun(dep[1..]) ?? "";
					AccountNode? nd = dep.Length > 0 ? Accounts?.Find(dep) : null;
					if (nd == null && !_exPrecaution) { err.Report(" Счет \"" + cc.Ls + "\" отсутствует", cc); break; }
					stack[++top] = new StackElem(nd!);
					break;
				}
				// Pushes a reference to variable C1C2 instead of its value; ExecSearch reads such
				// references.
				case '\u008C': stack[++top] = new StackElem(cc.C1, cc.C2); break;
				case 'D': stack[++top] = new StackElem(FunResult.Item1, FunResult.Item2); break;
				case 'F':
					ExecFact(cc, stack, ref top, err.Report);
					break;
				// Number-format switches; 'Ã' returns both flags to their values at the start of
				// the run.
				case '¿': CommaNumbersMode = true; break;
				case 'À': CommaNumbersMode = false; break;
				case 'Á': FullAccuracyMode = true; break;
				case 'Â': FullAccuracyMode = false; break;
				case 'Ã': CommaNumbersMode = _savedComma; FullAccuracyMode = _savedFullAcc; break;
				case 'Ä':  // Wr — вывод строки
					{
						// Only a string-kind value can be written; a number reports NonString.
						if (!SuperValue.Is(stack[top].R)) { err.Report(NonString, cc); break; }
						WriteOut(stack[top].St);
						top--;
						break;
					}
				// The file name is on top and the data string below it. The data is encoded as
				// CP866 and written in one call; 'Å' truncates the file and 'Æ' appends to it.
				case 'Å':  // запись в файл с созданием
				case 'Æ':  // дозапись в файл
					{
						if (!SuperValue.Is(stack[top].R)) { err.Report(NonString, cc); break; }
						string fileName = stack[top].St;
						top--;
						if (!SuperValue.Is(stack[top].R)) { err.Report(NonString, cc); break; }
						byte[] dataBytes = MilezoEncoding.Cp866.GetBytes(stack[top].St);
						top--;
						// Rooted names are used as given; relative names are joined to WorkDirName
						// by plain concatenation with no separator added, so the result has a
						// separator only if WorkDirName ends with one.
						string path = ResolveDataPath(fileName);
						FileStream? fs = null;
						try
						{
							fs = new FileStream(path, cc.Cmd == 'Å' ? FileMode.Create : FileMode.Append,
								FileAccess.Write, FileShare.ReadWrite);
						}
						catch (IOException)
						{
							err.Report((cc.Cmd == 'Å' ? "Не могу создать файл " : "Не могу откpыть файл ") + fileName, cc);
							break;
						}
						catch (UnauthorizedAccessException)
						{
							err.Report((cc.Cmd == 'Å' ? "Не могу создать файл " : "Не могу откpыть файл ") + fileName, cc);
							break;
						}
						// The using declaration closes the file when the case block ends,
						// including after a write error.
						using var f = fs!;
						try { f.Write(dataBytes); }
						catch (IOException) { err.Report("Ошибка записи в файл " + fileName, cc); }
						break;
					}
				// Pops the new name, then the old name below it; both must be string-kind.
				case 'Ç':  // Rename — переименование файла
					{
						if (!SuperValue.Is(stack[top].R)) { err.Report(NonString, cc); break; }
						top--;
						if (!SuperValue.Is(stack[top].R)) { err.Report(NonString, cc); break; }
						string fileName = stack[top].St;
						top--;
						// The new name sits two slots above the current top after both pops.
						string newName = stack[top + 2].St;
						string oldPath = ResolveDataPath(fileName);
						string newPath = ResolveDataPath(newName);
						try
						{
							File.Move(oldPath, newPath);
						}
						catch (IOException) { err.Report("Не могу пеpеименовать файл " + fileName + " в " + newName, cc); }
						catch (UnauthorizedAccessException) { err.Report("Не могу пеpеименовать файл " + fileName + " в " + newName, cc); }
						break;
					}
				// File.Delete does not throw for a missing file, so only I/O or permission
				// failures report an error.
				case 'È':  // Kill — удаление файла
					{
						if (!SuperValue.Is(stack[top].R)) { err.Report(NonString, cc); break; }
						string fileName = stack[top].St;
						top--;
						string path = ResolveDataPath(fileName);
						try
						{
							File.Delete(path);
						}
						catch (IOException) { err.Report("Не могу удалить файл " + fileName, cc); }
						catch (UnauthorizedAccessException) { err.Report("Не могу удалить файл " + fileName, cc); }
						break;
					}
				// Each of these three pops a file name or mask and fills EXTRD keys through the
				// matching Exec helper.
				case 'É':  // LoadDir
					{
						if (!SuperValue.Is(stack[top].R)) { err.Report(NonString, cc); break; }
						string pattern = stack[top].St;
						top--;
						ExecLoadDir(pattern);
						break;
					}
				case 'Ê':  // LoadTxt
					{
						if (!SuperValue.Is(stack[top].R)) { err.Report(NonString, cc); break; }
						string fileName = stack[top].St;
						top--;
						ExecLoadTxt(fileName, cc, err.Report);
						break;
					}
				case 'Ë':  // LoadBin
					{
						if (!SuperValue.Is(stack[top].R)) { err.Report(NonString, cc); break; }
						string fileName = stack[top].St;
						top--;
						ExecLoadBin(fileName, cc, err.Report);
						break;
					}
				// The search commands map to modes T=1, N=2, e=3, n=4 and S=0; 'e' is refused when
				// Accounting exists and is not ReadOnly.
				case 'N':
				case 'S':
				case 'T':
				case 'e':
				case 'n':
					if (cc.Cmd == 'e' && Accounting != null && !Accounting.ReadOnly)
						{ err.Report("", cc); break; }
					ExecSearch(cc, cc.Cmd == 'T' ? 1 : cc.Cmd == 'N' ? 2 : cc.Cmd == 'e' ? 3 : cc.Cmd == 'n' ? 4 : 0, stack, ref top, err.Report);
					break;
				// Fact cursor controls, passed straight to Accounting.Facts; nothing happens when
				// Accounting is null.
				case 'R': Accounting?.Facts.Rewind(); break;
				case 'B': Accounting?.Facts.RewindBuffer(); break;
				// Pops the range end first, then the range start.
				case 'G':
					{
						double rangeEnd = stack[top--].R;
						double rangeStart = stack[top--].R;
						Accounting?.Facts.RewindRange(rangeStart, rangeEnd);
						break;
					}
				// Pushes the subaccount at the current loop step; outside a loop it reports an
				// empty message.
				case '´':  // Loop — текущий элемент цикла
					if (_loopName == "" || _loopList == null || _loopStartPC < 0)
						{ err.Report("", cc); break; }
					stack[++top] = new StackElem(_loopList[_loopIdx]); break;
				// The first '#' reached with no loop active opens a loop over the subaccounts of
				// the top-level account in Ls. Any later '#' advances to the next one and jumps
				// back after the opening node, or ends the loop after the last one. With three
				// subaccounts the body runs with indexes 0, 1 and 2; at the fourth '#' the index
				// reaches 3 and execution continues past it.
				case '#':  // Next
				{
					if (_loopStartPC < 0)
					{
						// An empty Ls with no active loop is a no-op.
						if (cc.Ls == "") break;
						string before = cc.Ls.Length > 10 ? cc.Ls[..10] : cc.Ls;
						// A name starting with '*' is read from a variable, as for 'µ'.
						if (before[0] == '*') before = ResolveStarName(before);
						AccountNode? acc = Accounts?.Find(before);
						if (acc == null) { err.Report(" Отсутствует упомянутый в цикле счет " + cc.Ls, cc); break; }
						if (!ReferenceEquals(acc.Parent, Accounts!.Root))
						{ err.Report(" В цикле упомянут не счет, а субсчет " + cc.Ls, cc); break; }
						if (acc.Children.Count == 0)
						{ err.Report(" Упомянутый в цикле счет " + cc.Ls + NoSubaccounts2, cc); break; }
						_loopStartPC = pc - 1; _loopName = cc.Ls;
						_loopList = acc.Children; _loopIdx = 0;
					}
					else
					{
						// While a loop is active, Ls is not examined.
						_loopIdx++;
						if (_loopIdx >= _loopList!.Count) { _loopStartPC = -1; _loopName = ""; }
						else pc = _loopStartPC + 1;
					}
					break;
				}
				// The index must be a number within ±1e6 that rounds to 0 or more. Index 0 returns
				// the highest index written, and a missing array or element reads as 0.
				case '{':  // GetArr — чтение элемента массива
					{
						double x1 = stack[top].R;
						if (SuperValue.Is(x1)) { err.Report(NonNumeric, cc); break; }
						if (Math.Abs(x1) > 1e6) { err.Report("", cc); break; }
						long i1 = PasOps.Round(x1);
						if (i1 < 0) { err.Report("", cc); break; }
						stack[top] = GetArr(cc.C1, i1);
					}
					break;
				// The index lies below the value: the value is stored and popped, then the index
				// left on top grows by 1, so consecutive puts fill consecutive slots, e.g. index 3
				// with value 7 stores a[3] = 7 and leaves 4.
				case '}':  // PutArr — запись элемента массива
					{
						double x2 = stack[top - 1].R;  // индекс под значением в стеке
						if (SuperValue.Is(x2)) { err.Report(NonNumeric, cc); break; }
						if (Math.Abs(x2) > 1e6) { err.Report("", cc); break; }
						long i2 = PasOps.Round(x2);
						if (i2 < 1) { err.Report("", cc); break; }
						PutArr(cc.C1, i2, stack[top].R, stack[top].St);
						top--;
						stack[top] = new StackElem(stack[top].R + 1, "");
					}
					break;
				// NFun 0 deletes the array. NFun 1 sorts it in place, or, when C2 names a second
				// array, fills C2 with the index order instead.
				case ')':  // DeleteArr / SortArr
					if (cc.NFun == 0) _arrays.Remove(cc.C1);
					else if (cc.NFun == 1)
					{
						if (cc.C2 == ' ') SortArray(cc.C1, null);
						else SortArray(cc.C1, cc.C2);
					}
					break;
				case '¾':
					Accounting?.Extra.ClearPro();
					break;
				case 'V':
					// При входе в процедуру основной контекст переменной сохраняется на стек.
					_varStack.Add((cc.C1, cc.C2, _vars.GetR(cc.C1, cc.C2), _vars.GetS(cc.C1, cc.C2)));
					// Локальная переменная получает значение 0 и пустую строку.
					_vars.Set(cc.C1, cc.C2, 0, "");
					break;
				// Like 'V', but the local starts with parameter slot NFun; a slot above the last
				// one set by 'm' reports an empty message.
				case 'M':
					if (cc.NFun > _lastParam) { err.Report("", cc); break; }
					_varStack.Add((cc.C1, cc.C2, _vars.GetR(cc.C1, cc.C2), _vars.GetS(cc.C1, cc.C2)));
					_vars.Set(cc.C1, cc.C2, _params[cc.NFun].Item1, _params[cc.NFun].Item2);
					break;
				// Pops the top into parameter slot NFun and records that slot as the last one set.
				case 'm':
					_lastParam = cc.NFun;
					_params[cc.NFun] = (stack[top].R, stack[top].St); top--;
					break;
				// Increments the variable's number part and jumps unconditionally; 0x8E below
				// decrements. Neither checks the variable's kind.
				case '\u008D':
				{
					_vars.Set(cc.Varia1C1, cc.Varia1C2, _vars.GetR(cc.Varia1C1, cc.Varia1C2) + 1, _vars.GetS(cc.Varia1C1, cc.Varia1C2));
					int target = ResolveLabel(prog, cc);
					if (target < 0) { err.Report(LabelNotFound + cc.Ls, cc); break; }
					pc = target + 1; break;
				}
				case '\u008E':
				{
					_vars.Set(cc.Varia1C1, cc.Varia1C2, _vars.GetR(cc.Varia1C1, cc.Varia1C2) - 1, _vars.GetS(cc.Varia1C1, cc.Varia1C2));
					int target = ResolveLabel(prog, cc);
					if (target < 0) { err.Report(LabelNotFound + cc.Ls, cc); break; }
					pc = target + 1; break;
				}
				// Pops a limit and jumps when the variable is greater than it; 0x98 jumps when it
				// is less. A comparison that is false, including one with NaN, does not jump.
				case '\u0097':
				{
					double rr = stack[top--].R;
					if (!(_vars.GetR(cc.Varia1C1, cc.Varia1C2) > rr)) break;
					int target = ResolveLabel(prog, cc);
					if (target < 0) { err.Report(LabelNotFound + cc.Ls, cc); break; }
					pc = target + 1; break;
				}
				case '\u0098':
				{
					double rr = stack[top--].R;
					if (!(_vars.GetR(cc.Varia1C1, cc.Varia1C2) < rr)) break;
					int target = ResolveLabel(prog, cc);
					if (target < 0) { err.Report(LabelNotFound + cc.Ls, cc); break; }
					pc = target + 1; break;
				}
				// Numbered built-in functions; arguments are already on the stack.
				case 'f':
					EvalFun(cc, stack, ref top, err.Report);
					break;
				// Labels do nothing when reached; jumps land just past them.
				case ':': break;  // метка
				// Commands 0x80 and 0x81 do nothing at run time.
				case '\u0080': break;
				case '\u0081': break;
				// An unknown command char ends the run with an error.
				default: err.Report("Unknown cmd " + cc.Cmd, cc); break;
			}
			// Any reported error ends the run right after the node that raised it, closing a
			// redirect file first; the result then has text and position but no value.
			if (err.error != null)
			{
				_redirStream?.Dispose(); _redirStream = null;
				return new ComputerResult { Error = err.error, ErrorPos = err.errorPos, ErrorLineNum = err.errorLineNum };
			}
			// A question menu waiting for an answer ends the loop without error, and the result is
			// the stack top at that point.
			if (StoppedByQuestionMenu) break;
		}
		// Незакрытая таблица — ошибка с позицией её открытия.
		if (_tables.Count > 0)
		{
			// One open table is reported at its OPEN node; the redirect stream is closed by the
			// finally block in Run.
			ActiveTable first = _tables.Values.First();
			err.Report(" Таблица не закрыта", first.OpenNode);
			return new ComputerResult { Error = err.error, ErrorPos = err.errorPos, ErrorLineNum = err.errorLineNum };
		}
		_redirStream?.Dispose(); _redirStream = null;
		// The program's value is whatever is on top of the stack when it ends.
		return new ComputerResult { DoubleValue = stack[top].R, StringValue = stack[top].St };
	}

	// ── Метки и сравнение ──────────────────────────────────────────────
	private static int FindLabel(IReadOnlyList<CmdNode> prog, string label)
	{
		// Linear scan for the first ':' node whose label matches by EqStr; returns -1 when none
		// matches.
		for (int i = 0; i < prog.Count; i++)
			if (prog[i].Cmd == ':' && EqStr(label, prog[i].Ls)) return i;
		return -1;
	}

	/// <summary>Поиск метки с кэшированием результата на CmdNode.</summary>
	private static int ResolveLabel(IReadOnlyList<CmdNode> prog, CmdNode cc)
	{
		// Unlike 'g' and 'c', this returns -1 on a miss and leaves the error to the caller; only
		// found labels are cached.
		var cache = LabelCacheOf(prog);
		if (!cache.TryGetValue(cc, out int lbl))
		{
			lbl = FindLabel(prog, cc.Ls);
			if (lbl >= 0) cache[cc] = lbl;
		}
		return lbl;
	}
	/// <summary>
	/// Compares after dropping trailing spaces only, with the first-char test as an early exit; a
	/// side that is empty after trimming never matches. E.g. "L1  " matches "L1" but " L1" does
	/// not.
	/// </summary>
	private static bool EqStr(string s1, string s2)
	{
		int l1 = s1.Length, l2 = s2.Length;
		if (l1 > 0 && l2 > 0 && s1[0] != s2[0]) return false;
		while (l1 > 0 && s1[l1 - 1] == ' ') l1--;
		if (l1 == 0) return false;
		while (l2 > 0 && s2[l2 - 1] == ' ') l2--;
		if (l2 == 0) return false;
		return string.CompareOrdinal(s1[..l1], s2[..l2]) == 0;
	}

	// ── PrintVar ───────────────────────────────────────────────────────
	private void PrintVar(CmdNode cc, Action<string, CmdNode> computerErr)
	{
		// Prints variable C1C2 with width NFun, or with width NFun and decimals M for numbers. The
		// pairs "  ", " -", " +" and "++" instead print the remainder of a long string, Date1,
		// Date2, or an indented remainder line.
		char c1 = cc.C1, c2 = cc.C2;
		int n = cc.NFun, m = cc.M;
		switch (c1)
		{
			// Writes exactly n chars of LongRest, padding with spaces when it is shorter; e.g. n =
			// 5 with "abcdefg" writes "abcde" and keeps "fg".
			case ' ' when c2 == ' ':  // [pr 20] — вывод остатка длинной строки
				if (LongRest.Length == n) { WriteOut(LongRest); LongRest = ""; }
				else if (LongRest.Length > n) { WriteOut(LongRest[..n]); LongRest = LongRest[n..]; }
				else { WriteOut(LongRest); WriteOut(new string(' ', n - LongRest.Length)); LongRest = ""; }
				return;
			case ' ' when c2 == '-':
				WriteOut(_vars.Date1);
				return;
			case ' ' when c2 == '+':
				WriteOut(_vars.Date2);
				return;
			// Acts only when a remainder exists: M - 1 spaces of indent, n chars as above, then
			// the line ends.
			case '+' when c2 == '+':
				if (LongRest.Length > 0)
				{
					if (m > 1) WriteOut(new string(' ', m - 1));
					if (LongRest.Length == n) { WriteOut(LongRest); LongRest = ""; }
					else if (LongRest.Length > n) { WriteOut(LongRest[..n]); LongRest = LongRest[n..]; }
					else { WriteOut(LongRest); WriteOut(new string(' ', n - LongRest.Length)); LongRest = ""; }
					WriteLineOut();
				}
				return;
		}
		// Names are upper-cased and a blank second letter becomes '?', so "A " and "a?" print the
		// same variable.
		c1 = MilezoAscii.UpCase(c1); c2 = MilezoAscii.UpCase(c2);
		if (c2 == ' ') c2 = '?';
		double r = c1 == '$' ? _vars.GetR('A', '@') : _vars.GetR(c1, c2);
		string s = c1 == '$' ? _vars.GetS('A', '@') : _vars.GetS(c1, c2);
		// A string-kind value with empty text is reported as a variable without a value, after
		// ending the current line.
		if (SuperValue.Is(r) && s == "")
		{
			WriteLineOut();
			computerErr.Invoke(VarHasNoValue1 + c1 + (c2 == '?' ? ' ' : c2) + VarHasNoValue2, cc);
		}
		else if (SuperValue.Is(r))
		{
			// Strings longer than n are cut to n chars and the rest is kept in LongRest for a
			// later remainder print.
			if (s.Length > n)
			{
				// When the cut would split a word, k backs up to just after the last space and the
				// gap is padded; e.g. n = 8 with "hello world" writes "hello   " and keeps
				// "world". With no space in the first n chars, k reaches 0, n spaces are written
				// and the whole string is carried over.
				if (s[n - 1] != ' ' && s[n] != ' ')
				{
					int k = n;
					while (k > 0 && s[k - 1] != ' ') k--;
					WriteOut(s[..k]);
					WriteOut(new string(' ', n - k));
					LongRest = s[k..];
				}
				else { WriteOut(s[..n]); LongRest = s[n..]; }
			}
			else { WriteOut(s); WriteOut(new string(' ', n - s.Length)); }
		}
		else
			WriteOut(Fst(r, n, m));
	}

	// ── Fst — форматированный вывод числа ──────────
	private string Fst(double r, int n1, int n2) =>
		FstFormat.Fst(r, n1, n2, fullAccuracy: true, commaNumbers: CommaNumbersMode);

	/// <summary>
	/// CommaNumbersMode affects every number format, while FullAccuracyMode affects only function
	/// 39, because printing through Fst always passes full accuracy.
	/// </summary>
	public bool CommaNumbersMode { get; set; } = false;
	public bool FullAccuracyMode { get; set; } = false;
	public string? WorkDirName { get; set; } = null;

	/// <summary>Имя рабочей области Box (функция DIR).</summary>
	public string? BoxName { get; set; } = null;

	/// <summary>
	/// Был ли в программе оператор очистки вывода (Cro): вывод, накопленный до него, отброшен.
	/// </summary>
	public bool OutputCleared { get; private set; }

	/// <summary>
	/// Выполнение остановлено на меню вопросов (Q-M) в ожидании ответа пользователя.
	/// </summary>
	public bool StoppedByQuestionMenu { get; private set; }
	public ServerClock? Clock { get; set; }

	/// <summary>
	/// Drops the output collected in memory and sets OutputCleared; text already written to a
	/// stream is not affected. Question commands call it before asking, so the result holds only
	/// the question.
	/// </summary>
	private void Cro()
	{
		_lines.Clear(); _line.Clear(); OutputCleared = true;
	}

	// ── CompareStringsBytes — побайтовое сравнение строк в CP866 ──
	private static int CompareStringsBytes(string a, string b)
	{
		// Returns the difference at the first differing byte, or the length difference when one
		// string is a prefix of the other; e.g. "ab" against "abc" gives -1.
		byte[] ba = MilezoEncoding.Cp866.GetBytes(a);
		byte[] bb = MilezoEncoding.Cp866.GetBytes(b);
		int L = Math.Min(ba.Length, bb.Length);
		for (int i = 0; i < L; i++)
			if (ba[i] != bb[i]) return ba[i] - bb[i];
		return ba.Length - bb.Length;
	}

	// ── EvalFun ────────────────────────────────────────────────────────
	private void EvalFun(CmdNode cc, StackElem[] stack, ref int top, Action<string, CmdNode> computerErr)
	{
		// Each case pops its arguments from the top and leaves its result in the last argument's
		// slot, or pushes one when it takes none; numbers not handled here go to
		// EvalFunAccounting.
		int fn = cc.NFun;
		switch (fn)
		{
			case 115:  // [table] — многоколоночные таблицы
				EvalTable(cc, stack, ref top, computerErr);
				break;
			case 24:  // сумма прописью с добавкой строки
			{
				// The suffix on top is cut to 10 chars and appended after the RusNumWords text for
				// the number below it.
				string s = stack[top].St;
				if (s.Length > 10) s = s[..10];
				top--;
				if (stack[top].Acc != null || SuperValue.Is(stack[top].R) || stack[top].IsVarRef) { computerErr.Invoke(NonNumeric, cc); break; }
				double r = stack[top].R;
				stack[top] = new StackElem(SuperValue.V, RusNumWords.StrNumDouble(r, true) + s);
				break;
			}
			case 25:  // дробная часть в сотых долях
			{
				// E.g. 12.34 gives about 34, computed as 100 * (12.34 - 12), so binary rounding
				// can leave a tiny error.
				double r = stack[top].R;
				if (SuperValue.Is(r) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
				stack[top] = new StackElem(100.0 * (r - PasOps.Trunc(r)), "");
				break;
			}
			case 26:  // Round
			{
				double r = stack[top].R;
				if (SuperValue.Is(r) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
				stack[top] = new StackElem(PasOps.Round(r), "");
				break;
			}
			case 27:  // Trunc
			{
				double r = stack[top].R;
				if (SuperValue.Is(r) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
				stack[top] = new StackElem(PasOps.Trunc(r), "");
				break;
			}
			case 32:  // Chr — символ с заданным кодом
			{
				double r = stack[top].R;
				if (SuperValue.Is(r) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
				// The code must round into 0..255 and is decoded as one CP866 byte.
				long n = PasOps.Round(r);
				if (n < 0 || n > 255) { computerErr.Invoke(" Код символа вне диапазона 0..255", cc); break; }
				stack[top] = new StackElem(SuperValue.V, MilezoEncoding.Cp866.GetString(new[] { (byte)n }));
				break;
			}
			case 41:  // Copy(строка, с, п)
			{
				// Arguments pop in reverse order: count first, then start, then the string, whose
				// slot receives the substring.
				if (stack[top].Acc != null || SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonNumeric, cc); break; }
				int n = (int)PasOps.Round(stack[top].R);
				top--;
				if (stack[top].Acc != null || SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonNumeric, cc); break; }
				int c = (int)PasOps.Round(stack[top].R);
				top--;
				if (stack[top].Acc != null || !SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); break; }
				stack[top] = new StackElem(SuperValue.V, PasOps.Copy(stack[top].St, c, n));
				break;
			}
			case 42:  // DA — номер дня для даты
			{
				// A top that truncates to exactly 3 means day, month and year lie below it, with
				// the year nearest the top. Any other top is replaced by the day number of
				// variables DC, MC and YC.
				if ((int)stack[top].R == 3)
				{
					top--;
					if (!PopNum(stack, ref top, out double year)) { computerErr.Invoke(NonNumeric, cc); break; }
					if (!PopNum(stack, ref top, out double month)) { computerErr.Invoke(NonNumeric, cc); break; }
					double day = stack[top].R;
					if (SuperValue.Is(day) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
					if (year < 1900) { computerErr.Invoke("Функция DA пpименима, начиная с 1900 г.", cc); break; }
					if (month < 1 || month > 12) { computerErr.Invoke("Номеp месяца вне диапазона 1..12", cc); break; }
					if (day < 1 || day > 31) { computerErr.Invoke("Число месяца вне диапазона 1..31", cc); break; }
					stack[top] = new StackElem(AbsDay(PasOps.Round(day), PasOps.Round(month), PasOps.Round(year)), "");
				}
				else
				{
					long da = AbsDay(PasOps.Round32(_vars.GetR('D', 'C')), PasOps.Round32(_vars.GetR('M', 'C')), PasOps.Round32(_vars.GetR('Y', 'C')));
					stack[top] = new StackElem(da, "");
				}
				break;
			}
			case 43:  // DW — день недели
			{
				long ab;
				if ((int)stack[top].R == 3)
				{
					top--;
					if (!PopNum(stack, ref top, out double yy)) { computerErr.Invoke(NonNumeric, cc); break; }
					if (!PopNum(stack, ref top, out double mm)) { computerErr.Invoke(NonNumeric, cc); break; }
					double dd = stack[top].R;
					if (SuperValue.Is(dd) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
					if (yy < 1900) { computerErr.Invoke("Функция DW пpименима, начиная с 1900 г.", cc); break; }
					if (mm < 1 || mm > 12) { computerErr.Invoke("Номеp месяца вне диапазона 1..12", cc); break; }
					if (dd < 1 || dd > 31) { computerErr.Invoke("Число месяца вне диапазона 1..31", cc); break; }
					ab = AbsDay(PasOps.Round(dd), PasOps.Round(mm), PasOps.Round(yy));
				}
				else
				{
					ab = AbsDay(PasOps.Round32(_vars.GetR('D', 'C')), PasOps.Round32(_vars.GetR('M', 'C')), PasOps.Round32(_vars.GetR('Y', 'C')));
				}
				// Negative day numbers get 49001 added before the weekday is taken as (ab + 3) %
				// 7.
				if (ab < 0L) ab += 49001L;
				stack[top] = new StackElem((ab + 3) % 7, "");
				break;
			}
			case 46:  // Val — строка в число
			{
				if (stack[top].Acc != null || !SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); break; }
				double x = ValPas(stack[top].St, out bool ok);
				// Text that ValPas rejects stays as the same string instead of raising an error.
				stack[top] = new StackElem(ok ? x : SuperValue.V, ok ? "" : stack[top].St);
				break;
			}
			case 50:  // Pos — позиция подстроки
			{
				if (stack[top].Acc != null || !SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); break; }
				// The substring is on top and the searched string below it.
				string sub = stack[top].St;
				top--;
				if (stack[top].Acc != null || !SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); break; }
				stack[top] = new StackElem(PasOps.Pos(stack[top].St, sub), "");
				break;
			}
			case 83:  // целое число в строку
			{
				double r = stack[top].R;
				if (SuperValue.Is(r) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
				// Rejects magnitudes above 2147483647, then writes the rounded value with
				// invariant digits.
				if (r < -2.147483647e9 || r > 2.147483647e9) { computerErr.Invoke(TooBig, cc); break; }
				stack[top] = new StackElem(SuperValue.V, PasOps.Round(r).ToString(CultureInfo.InvariantCulture));
				break;
			}
			case 84:  // Len — длина строки
				if (stack[top].Acc != null || !SuperValue.Is(stack[top].R))
				{
					computerErr.Invoke(NonString, cc);
					break;
				}
				stack[top] = new StackElem(stack[top].St.Length, "");
				break;
			case 85:  // дата по номеру дня
			{
				double rr = stack[top].R;
				if (SuperValue.Is(rr) || stack[top].Acc != null)
				{
					computerErr.Invoke(NonNumeric, cc);
					break;
				}
				// Inverse of DA within -36000..36000, packed as y*100 + m + d/100; e.g. 15 March
				// 2001 gives 200103.15.
				if (rr < -36_000 || rr > 36_000) { computerErr.Invoke(" Номеp дня выходит за гpаницы -36000..36000", cc); break; }
				AntiAbsDay(PasOps.Round(rr), out int d, out int m, out int y);
				stack[top] = new StackElem(y * 100.0 + m + d / 100.0, "");
				break;
			}
			case 91:  // удаление пробелов справа и слева
			{
				// Strips spaces at both ends; an empty or all-space string, and any number, become
				// a single space.
				if (SuperValue.Is(stack[top].R))
				{
					string s = stack[top].St;
					if (s == "") s = " ";
					else if (s[0] == ' ' || s[^1] == ' ') s = StripFun(s);
					stack[top] = new StackElem(SuperValue.V, s);
				}
				else stack[top] = new StackElem(SuperValue.V, " ");
				break;
			}
			case 92:
			{
				stack[++top] = new StackElem(4.4, "");
				break;
			}
			case 93:  // DIR — путь к рабочей области в указанном режиме
			{
				double v = stack[top].R;
				if (SuperValue.Is(v) || stack[top].Acc != null)
				{
					computerErr.Invoke(NonNumeric, cc);
					break;
				}
				// Mode 0 pushes WorkDirName and mode 1 pushes BoxName, each empty when unset;
				// other modes are errors.
				if (Math.Abs(v) < Epsilon)
					stack[top] = new StackElem(SuperValue.V, WorkDirName ?? "");
				else if (Math.Abs(v - 1) < Epsilon)
					stack[top] = new StackElem(SuperValue.V, BoxName ?? "");
				else
				{
					computerErr.Invoke(" Номеp pежима для DIR должен быть 0 или 1", cc);
					break;
				}
				break;
			}
			case 94:  // сведения о сервере по коду
			{
				double x = stack[top].R;
				if (SuperValue.Is(x) || stack[top].Acc != null)
				{
					computerErr.Invoke(NonNumeric, cc);
					break;
				}
				top--;  // первый параметр не используется
				if (SuperValue.Is(stack[top].R) || stack[top].Acc != null)
				{
					computerErr.Invoke(NonNumeric, cc);
					break;
				}
				// Code 9 gives DTS, 99 gives GiveDate and 98 gives context key $$TISIG; other
				// codes give 0.
				long code = PasOps.Round(x);
				if (code == 9)
					stack[top] = new StackElem(SuperValue.V, DTS());
				else if (code == 99)
					stack[top] = new StackElem(SuperValue.V, GiveDate());
				else if (code == 98)
					stack[top] = new StackElem(SuperValue.V, GetConte("$$TISIG"));
				else
					stack[top] = new StackElem(0, "");
				break;
			}
			case 95:  // адрес удаленного пользователя
			{
				// Joins the two context values unless the second is the text "null"; keys missing
				// from RequestContext read as a single space.
				string ip = GetConte("$$ADDR1");
				string br = GetConte("$$ADDR2");
				if (br != "null") ip += br;
				stack[++top] = new StackElem(SuperValue.V, ip);
				break;
			}
			case 101:  // размер файла
			{
				if (stack[top].Acc != null || !SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); break; }
				string path = ResolveDataPath(stack[top].St);
				// A missing file gives -1.
				long size = File.Exists(path) ? new FileInfo(path).Length : -1;
				stack[top] = new StackElem(size, "");
				break;
			}
			case 103:  // код символа строки в указанной позиции
			{
				double pos = stack[top].R;
				if (SuperValue.Is(pos) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
				top--;
				if (stack[top].Acc != null || !SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); break; }
				string s = stack[top].St;
				// The position is 1-based and checked against the string length with a small
				// tolerance, so "abc" accepts 1..3; the byte comes from the CP866 encoding.
				if (pos < 0.99 || pos > s.Length + 0.01) { computerErr.Invoke(PosOutOfString, cc); break; }
				stack[top] = new StackElem(MilezoEncoding.Cp866.GetBytes(s)[(int)PasOps.Round(pos) - 1], "");
				break;
			}
			case 109:  // квадратный корень
			{
				double rr = stack[top].R;
				if (SuperValue.Is(rr) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
				if (rr < 0) { computerErr.Invoke("Коpень из отpицательного числа", cc); break; }
				stack[top] = new StackElem(Math.Sqrt(rr), "");
				break;
			}
			case 110:  // abs
			{
				double rr = stack[top].R;
				if (SuperValue.Is(rr) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
				stack[top] = new StackElem(rr < 0 ? -rr : rr, "");
				break;
			}
			case 16:
			case 17:
			case 18:
			case 31:  // имя счета
				{
					AccountNode? nodeP = stack[top].Acc;
					if (nodeP == null)
					{
						computerErr.Invoke(NonNumeric, cc);
						break;
					}
					// 16 joins Name1 and the collapsed Rest.Name2, 17 is Name1, 18 is the
					// collapsed Name2 and 31 is the parent's Name1; an empty result becomes a
					// single space.
					string s = fn == 16 ? nodeP.Name1 + " " + WithOutSpaces(nodeP.Rest.Name2)
						: fn == 17 ? nodeP.Name1
						: fn == 18 ? WithOutSpaces(nodeP.Rest.Name2)
						: nodeP.Parent.Name1;
					stack[top] = new StackElem(SuperValue.V, s == "" ? " " : s);
					break;
				}
			case 33:  // Q-A — ввод строки
				if (!InputAllowed)
				{ computerErr.Invoke("NULLCG: Standart Input is disabled", cc); break; }
				// With an answer left, it replaces the top. Otherwise output is cleared and a
				// "Q-A:" error carries the Name1 of any account on top between '·' marks.
				if (CurAnswer > Answers.Count)
				{
					Cro();
					string prompt = stack[top].Acc?.Name1 ?? "";
					computerErr.Invoke("Q-A: ·" + prompt + "·", cc);
				}
				else
				{
					stack[top] = new StackElem(SuperValue.V, Answers[CurAnswer - 1]);
					CurAnswer++;
				}
				break;
			case 34:  // Q-Y — ввод логического значения
				if (!InputAllowed)
				{ computerErr.Invoke("NULLCG: Standart Input is disabled", cc); break; }
				if (CurAnswer > Answers.Count)
				{ Cro(); computerErr.Invoke("Q-Y: " + stack[top].St, cc); }
				else
				{
					// Only the answer "0" gives 0; any other answer gives 1.
					stack[top] = new StackElem(Answers[CurAnswer - 1] == "0" ? 0 : 1, "");
					CurAnswer++;
				}
				break;
			case 35:  // Q-M — меню вопросов
				if (!InputAllowed)
				{ computerErr.Invoke("NULLCG: Standart Input is disabled", cc); break; }
				{
					// The top holds the prompt count, then that many strings, then a caption,
					// which is added last unless PasOps.EmptyS rejects it. Without an answer the
					// menu is written out and StoppedByQuestionMenu ends the run without error;
					// with one, its parsed number, or 0, replaces the caption.
					int count = (int)stack[top].R;
					top--;
					var prompts = new List<string>();
					for (int i = 0; i < count; i++)
					{
						if (!SuperValue.Is(stack[top].R))
						{ computerErr.Invoke(NonString, cc); return; }
						prompts.Add(stack[top].St);
						top--;
					}
					if (!SuperValue.Is(stack[top].R))
					{ computerErr.Invoke(NonString, cc); return; }
					string caption = stack[top].St;
					if (!PasOps.EmptyS(caption)) prompts.Add(caption);
					if (CurAnswer > Answers.Count)
					{
						Cro();
						var buf = new StringBuilder("Q-M: ·");
						foreach (string ss in prompts) { buf.Append(ss); buf.Append('·'); }
						WriteOut(buf.ToString());
						// Выполнение прекращается до получения ответа.
						StoppedByQuestionMenu = true;
					}
					else
					{
						double v = ValPas(Answers[CurAnswer - 1], out bool ok);
						stack[top] = new StackElem(ok ? v : 0, "");
						CurAnswer++;
					}
				}
				break;
			case 36:  // Q-R — ввод числа
				if (!InputAllowed)
				{ computerErr.Invoke("NULLCG: Standart Input is disabled", cc); break; }
				{
					// Arguments are a caption, a default number and a maximum length; the question
					// shows the default through CPrintf.Fixed. An answer ValPas cannot parse gives
					// 0.
					double x3 = stack[top].R;
					if (SuperValue.Is(x3) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
					top--;
					double x2 = stack[top].R;
					if (SuperValue.Is(x2) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
					top--;
					if (!SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); break; }
					string caption = stack[top].St;
					int maxLen = (int)PasOps.Round(x3);
					if (CurAnswer > Answers.Count)
					{
						Cro();
						string question = "·" + caption + "·" + CPrintf.Fixed(x2, 1, maxLen) + "·" + maxLen.ToString(CultureInfo.InvariantCulture) + "·";
						computerErr.Invoke("Q-R: " + question, cc);
					}
					else
					{
						double r = ValPas(Answers[CurAnswer - 1], out _);
						stack[top] = new StackElem(r, "");
						CurAnswer++;
					}
				}
				break;
			case 37:  // Q-S — ввод строки
				if (!InputAllowed)
				{ computerErr.Invoke("NULLCG: Standart Input is disabled", cc); break; }
				{
					// Arguments are a caption, a default string and a maximum length, all placed
					// in the question between '·' marks; an answer replaces the caption as text.
					double x3 = stack[top].R;
					if (SuperValue.Is(x3) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); break; }
					top--;
					if (!SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); break; }
					string x2 = stack[top].St;
					top--;
					if (!SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); break; }
					string caption = stack[top].St;
					if (CurAnswer > Answers.Count)
					{
						Cro();
						var question = "·" + caption + "·" + x2 + "·" + ((int)PasOps.Round(x3)).ToString(CultureInfo.InvariantCulture) + "·";
						computerErr.Invoke("Q-S: " + question, cc);
					}
					else
					{
						stack[top] = new StackElem(SuperValue.V, Answers[CurAnswer - 1]);
						CurAnswer++;
					}
				}
				break;
			case 40:  // текущее время
			{
				// Uses Clock when set and the local system time otherwise.
				TimeOnly t = Clock?.Now ?? TimeOnly.FromDateTime(DateTime.Now);
				stack[++top] = new StackElem(SuperValue.V, $"{t.Hour:00}:{t.Minute:00}:{t.Second:00}");
				break;
			}
			case 51:
				stack[++top] = new StackElem(SuperValue.V, ServerFilter1);
				break;
			case 52:
				stack[++top] = new StackElem(SuperValue.V, ServerFilter2);
				break;
			default:
				if (EvalFunAccounting(cc, stack, ref top, computerErr))
					break;
				computerErr.Invoke("Unknown cmd " + cc.Cmd, cc);
				break;
		}
	}

	private string GetConte(string name)
	{
		// A missing context or key gives a single space.
		return RequestContext != null && RequestContext.TryGetValue(name, out string? value) ? value : " ";
	}

	private string DTS()
	{
		// Joins the date and time parts, each shifted by a fixed offset, with no separators or
		// padding, so the length of the text varies.
		DateOnly d = Clock?.Today ?? DateOnly.FromDateTime(DateTime.Now);
		TimeOnly t = Clock?.Now ?? TimeOnly.FromDateTime(DateTime.Now);
		return (d.Year - 1234).ToString(CultureInfo.InvariantCulture)
			+ (d.Month + 7).ToString(CultureInfo.InvariantCulture)
			+ (d.Day + 12).ToString(CultureInfo.InvariantCulture)
			+ ((int)d.DayOfWeek + 3).ToString(CultureInfo.InvariantCulture)
			+ (t.Hour + 11).ToString(CultureInfo.InvariantCulture)
			+ (t.Minute + 99).ToString(CultureInfo.InvariantCulture)
			+ (t.Second + 3).ToString(CultureInfo.InvariantCulture)
			+ (t.Millisecond / 10 + 2).ToString(CultureInfo.InvariantCulture);
	}

	// GiveDate: формат 'Sun, 22 Jan 1994 22:37:01'
	private string GiveDate()
	{
		// The day and month names are fixed English abbreviations, independent of the current
		// culture.
		var dn = new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
		var mn = new[] { "", "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
		DateOnly d = Clock?.Today ?? DateOnly.FromDateTime(DateTime.Now);
		TimeOnly t = Clock?.Now ?? TimeOnly.FromDateTime(DateTime.Now);
		return $"{dn[(int)d.DayOfWeek]}, {d.Day:00} {mn[d.Month]} {d.Year.ToString(CultureInfo.InvariantCulture)} {t.Hour:00}:{t.Minute:00}:{t.Second:00}";
	}
	private static bool PopNum(StackElem[] stack, ref int top, out double value)
	{
		// Always pops, even when the value is not a plain number, and reports whether it was one.
		value = stack[top].R;
		bool bad = stack[top].Acc != null || SuperValue.Is(value);
		top--;
		return !bad;
	}

	// ── AbsDay/AntiAbsDay ─────────────────
	internal static long AbsDay(long d, long m, long y)
	{
		// Counts days from 1 January 1900 and subtracts a fixed offset; every year divisible by 4
		// counts as leap. For years after 1990 r starts at 32873, which is 90*365 + 23, the total
		// the year loop itself gives for 1900..1989.
		long n = 1900;
		long r = 0;
		if (y > 1990) { n = 1990; r = 32873; }
		for (long i = n; i < y; i++) r += (i % 4 == 0) ? 366 : 365;
		int[] monthLen = { 0, 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
		// Months above 13 are treated as 13, so the loop adds all twelve months.
		long m2 = m > 13 ? 13 : m;
		for (long i = 1; i < m2; i++)
		{
			r += monthLen[i];
			// В високосном году после февраля +1
			if (i == 2 && (y % 4 == 0)) r++;
		}
		r += d - 1;
		return r - 33176;
	}

	/// <summary>
	/// Inverts AbsDay by search: first by decade starts from 1900 to 2200, then by year, then by
	/// month using each month's last day. The outputs stay 0 when no decade or year start beyond da
	/// is found.
	/// </summary>
	internal static void AntiAbsDay(long da, out int d, out int m, out int y)
	{
		d = m = y = 0;
		int y0 = -1;
		for (int i = 190; i <= 220; i++)
		{
			long a = AbsDay(1, 1, i * 10);
			if (a > da) { y0 = (i - 1) * 10; break; }
		}
		if (y0 < 0) return;
		for (int i = y0; i <= 2200; i++)
		{
			long a = AbsDay(1, 1, i);
			if (a > da) { y = i - 1; break; }
		}
		if (y == 0) return;
		for (int i = 1; i <= 12; i++)
		{
			if (AbsDay(ServerDateContext.MonthLen(i, y), i, y) >= da)
			{
				m = i; d = (int)(da - AbsDay(1, m, y) + 1); break;
			}
		}
	}

	// ── ValPas ─────────────────────────────────────────────────────────

	internal static double ValPas(string s, out bool ok)
	{
		// Accepts an optional sign, digits, an optional fraction and an exponent, and sets ok only
		// when the whole string is consumed; failure returns 0. E.g. " 12.5" gives 12.5, "1e2"
		// gives 100 and "12a" fails. Leading spaces are skipped but not the last char, so "" or
		// "+" parse as 0 while " " fails.
		ok = false;
		int i = 0, n = s.Length;
		while (i < n - 1 && s[i] == ' ') i++;
		double sign = 1;
		if (i < n && s[i] == '+') i++;
		else if (i < n && s[i] == '-') { sign = -1; i++; }
		double r = 0;
		while (i < n && s[i] >= '0' && s[i] <= '9') { r = r * 10 + (s[i] - '0'); i++; }
		if (i >= n) { ok = true; return r * sign; }

		if (s[i] == '.')
		{
			i++;
			double c = 10;
			while (i < n && s[i] >= '0' && s[i] <= '9') { r += (s[i] - '0') / c; c *= 10; i++; }
			if (i >= n) { ok = true; return r * sign; }
		}
		if (i < n && (s[i] == 'E' || s[i] == 'e'))
		{
			i++;
			int sgn2 = 1;
			int e = 0;
			if (i < n && s[i] == '+') i++;
			else if (i < n && s[i] == '-') { sgn2 = -1; i++; }
			while (i < n && s[i] >= '0' && s[i] <= '9')
			{ e = e * 10 + (s[i] - '0'); i++; }
			if (i >= n)
			{
				// The exponent is applied by repeated multiplication or division by 10, e.g.
				// "1.5e-2" gives 0.015.
				for (int k = 0; k < e; k++) r = sgn2 == 1 ? r * 10 : r / 10;
				ok = true; return r * sign;
			}
		}
		return 0;
	}

	// ── StripFun ───────────────────────────────────────────────────────
	internal static string StripFun(string s)
	{
		// Trims trailing, then leading spaces; an empty or all-space string gives a single space.
		int pEnd = 0;
		for (int i = s.Length - 1; i >= 0; i--) if (s[i] != ' ') { pEnd = i + 1; break; }
		s = pEnd == 0 ? " " : s[..pEnd];
		int pStart = 0;
		for (int i = 0; i < s.Length; i++) if (s[i] != ' ') { pStart = i; break; }
		return s[pStart..];
	}

	// ── WithOutSpaces ──────────────────────────────────────────────────────
	internal static string WithOutSpaces(string s)
	{
		// Copies s up to the first '@', collapsing each run of spaces into one and dropping a
		// trailing space; e.g. "A   B  @x" gives "A B". An empty result becomes a single space.
		var res = new StringBuilder();
		int i;
		for (i = 0; i < s.Length && s[i] != '@'; i++)
		{
			char ch = s[i];
			res.Append(ch);
			if (ch == ' ')
			{
				i++;
				while (i < s.Length && s[i] != '@' && s[i] == ' ') i++;
				if (i >= s.Length || s[i] == '@') break;
				res.Append(s[i]);
			}
		}
		string r = res.ToString();
		if (r == "") return " ";
		if (r[^1] == ' ') r = r[..^1];
		return r == "" ? " " : r;
	}

	// ── PutArr/GetArr ──────────────────────────────────────────────────
	private StackElem GetArr(char c, long i)
	{
		// String elements are stored with S set and come back string-kind; numbers are stored with
		// S null.
		if (i == 0) return new StackElem(_arrays.TryGetValue(c, out var h) ? h.N : 0, "");
		if (!_arrays.TryGetValue(c, out var fa) || !fa.Elements.TryGetValue(i, out var e))
			return new StackElem(0.0, "");
		if (e.S != null) return new StackElem(SuperValue.V, e.S);
		return new StackElem(e.R, "");
	}

	/// <summary>
	/// Creates the array on first write and raises N to the highest index; string-kind values are
	/// stored as text with R 0, numbers with null text.
	/// </summary>
	private void PutArr(char c, long i, double r, string s)
	{
		if (!_arrays.TryGetValue(c, out var fa)) { fa = new FormArray(); _arrays[c] = fa; }
		if (i > fa.N) fa.N = i;
		fa.Elements[i] = SuperValue.Is(r) ? (0.0, s) : (r, null);
	}

	// ── SortArray — быстрая сортировка с явным стеком ───
	private void SortArray(char c, char? byIndex)
	{
		// Iterative quicksort over indices 1..N with an explicit stack of ranges; the pivot is the
		// middle element's value, copied before partitioning. Missing elements read as 0 and are
		// written back as stored zeros when swapped.
		if (byIndex != null) { SortArray2(c, byIndex.Value); return; }
		if (!_arrays.TryGetValue(c, out var fa) || fa.N <= 1) return;
		long n = fa.N;
		var st = new (long i, long j)[2000];
		int sp = 0;
		st[++sp] = (1, n);
		while (sp > 0)
		{
			var (i, j) = st[sp--];
			do
			{
				long x = i, y = j;
				var pivot = GetArr(c, (i + j) / 2);
				do
				{
					while (x < n && CompareElem(c, x, pivot, true)) x++;
					while (y > 1 && CompareElem(c, y, pivot, false)) y--;
					if (x <= y)
					{
						var a = GetArr(c, x); var b = GetArr(c, y);
						fa.Elements[x] = (b.Acc == null && !SuperValue.Is(b.R)) ? (b.R, null) : (0.0, b.St);
						fa.Elements[y] = (a.Acc == null && !SuperValue.Is(a.R)) ? (a.R, null) : (0.0, a.St);
						x++; y--;
					}
				} while (x <= y);
				// The right part is saved for later and the loop goes on with the left part i..y.
				if (x < j) st[++sp] = (x, j);
				j = y;
			} while (i < j);
		}
	}

	// Сравнение ячейки массива с опорным элементом: числа идут раньше строк,
	// строки сравниваются побайтово.
	private bool CompareElem(char c, long i, StackElem pivot, bool less)
	{
		// less asks whether element i belongs before the pivot, otherwise whether it belongs
		// after; a string is never placed before a numeric pivot.
		var x = GetArr(c, i);
		bool xs = SuperValue.Is(x.R), ps = SuperValue.Is(pivot.R);
		if (less)
		{
			if (xs) return ps && CompareStringsBytes(x.St, pivot.St) < 0;
			return ps || x.R < pivot.R;
		}
		else
		{
			if (xs) return !ps || CompareStringsBytes(x.St, pivot.St) > 0;
			return !ps && x.R > pivot.R;
		}
	}

	/// <summary>
	/// Fills C2 with indices 1..N and sorts those indices by the C1 values they point to, leaving
	/// C1 unchanged; e.g. C1 = (30, 10, 20) gives C2 = (2, 3, 1). A full range stack throws through
	/// ServerFatal.Mark.
	/// </summary>
	private void SortArray2(char c1, char c2)
	{
		long n = _arrays.TryGetValue(c1, out var fa) ? fa.N : 0;
		_arrays.Remove(c2);
		for (long i = 1; i <= n; i++) PutArr(c2, i, i, "");
		if (n <= 1) return;
		var st = new (long i, long j)[2000];
		int sp = 0;
		st[++sp] = (1, n);
		while (sp > 0)
		{
			var (i, j) = st[sp--];
			do
			{
				long x = i, y = j;
				var pivotA = GetArr(c2, (i + j) / 2);
				var pivot = GetArr(c1, PasOps.Round(pivotA.R));
				do
				{
					while (x < n && CompareElem2(c1, c2, x, pivot, true)) x++;
					while (y > 1 && CompareElem2(c1, c2, y, pivot, false)) y--;
					if (x <= y)
					{
						var a = GetArr(c2, x); var b = GetArr(c2, y);
						PutArr(c2, x, b.R, b.St);
						PutArr(c2, y, a.R, a.St);
						x++; y--;
					}
				} while (x <= y);
				if (x < j)
				{
					if (++sp >= 2000) throw ServerFatal.Mark<InvalidOperationException>(new InvalidOperationException("Недостаточное значение M"));
					st[sp] = (x, j);
				}
				j = y;
			} while (i < j);
		}
	}

	private bool CompareElem2(char c1, char c2, long i, StackElem pivot, bool less)
	{
		// Same ordering as CompareElem, but the value is looked up in C1 through the index stored
		// in C2.
		var a = GetArr(c2, i);
		var b = GetArr(c1, PasOps.Round(a.R));
		bool bs = SuperValue.Is(b.R), ps = SuperValue.Is(pivot.R);
		if (less)
		{
			if (bs) return ps && CompareStringsBytes(b.St, pivot.St) < 0;
			return ps || b.R < pivot.R;
		}
		else
		{
			if (bs) return !ps || CompareStringsBytes(b.St, pivot.St) > 0;
			return !ps && b.R > pivot.R;
		}
	}

	// ── UnicFile ───────────────────────────────────────────────────────
	private string UnicFile()
	{
		// Seconds since the start of the year, with every month counted as 31 days, written in
		// base 37 and padded or cut to 6 chars with '_', followed by Environment.TickCount % 50000
		// in base 37; a negative tick count gives "MINUS".
		DateOnly d = Clock?.Today ?? DateOnly.FromDateTime(DateTime.Now);
		TimeOnly t = Clock?.Now ?? TimeOnly.FromDateTime(DateTime.Now);
		long tm = t.Hour * 3600 + t.Minute * 60 + t.Second + (d.Day - 1) * 86400L + (d.Month - 1) * 2678400L;
		string s = (Spec37(tm) + "______")[..6];
		long h = (Environment.TickCount) % 50000;
		return s + Spec37(h);
	}

	/// <summary>
	/// Base 37, most significant digit first, using digits 0-9, A-Z and '-'; e.g. 40 gives "13".
	/// </summary>
	private static string Spec37(long t)
	{
		if (t < 0) return "MINUS";
		if (t < 37) return "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-"[(int)t].ToString();
		return Spec37(t / 37) + Spec37(t % 37);
	}

	// ── LoadDir: маска файлов относительно рабочей области ──
	private void ExecLoadDir(string pattern)
	{
		// Lists the entries that match the mask in its directory, in enumeration order. For each
		// index i it stores the name in ld.i, the attributes in lda.i, the size in lds.i (0 for
		// directories) and the packed write time in ldt.i, then the count in ld.N. An unreadable
		// directory keeps whatever was listed before the failure.
		string path = ResolveDataPath(pattern);
		string? patDir = Path.GetDirectoryName(path);
		string patMask = Path.GetFileName(path);
		string dir = patDir?.Length > 0 ? patDir : ".";
		// Без сортировки
		IReadOnlyList<string> Matches()
		{
			var list = new List<string>();
			try { foreach (string e in Directory.EnumerateFileSystemEntries(dir, patMask, FileMasks.AnyCase)) list.Add(e); }
			catch (IOException) { return list; }
			catch (UnauthorizedAccessException) { return list; }
			return list;
		}
		int idx = 0;
		foreach (string entry in Matches())
		{
			idx++;
			string name = Path.GetFileName(entry);
			var fi = new FileInfo(entry);
			SetDe("ld." + idx, name, SuperValue.V);
			SetDe("lda." + idx, "", (int)fi.Attributes);
			SetDe("lds." + idx, "", fi.Exists ? fi.Length : 0);
			SetDe("ldt." + idx, "", ToDosDateTime(fi.LastWriteTime));
		}
		SetDe("ld.N", "", idx);
	}

	// ── LoadTxt: строки текстового файла в EXTRD ──
	private void ExecLoadTxt(string fileName, CmdNode cc, Action<string, CmdNode> computerErr)
	{
		string path = ResolveDataPath(fileName);
		List<string> lines;
		try { lines = PasTextFile.ReadLines(path); }
		catch (IOException) { computerErr.Invoke("Не могу откpыть файл " + fileName, cc); return; }
		catch (UnauthorizedAccessException) { computerErr.Invoke("Не могу откpыть файл " + fileName, cc); return; }
		SetDe("lt.overflow", "", 0.0);
		int idx = 0;
		foreach (string l in lines)
		{
			idx++;
			string s = idx.ToString(CultureInfo.InvariantCulture);
			if (l.Length > 255 - s.Length - 6) SetDe("lt.overflow", "", 1.0);
			SetDe("lt." + s, l, SuperValue.V);
		}
		SetDe("lt.N", "", idx);
	}

	/// <summary>
	/// Splits the file into 192-byte records, each stored in lb.i as CP866 text whose first char is
	/// the record length byte; e.g. a 400-byte file gives lb.1 and lb.2 of 192 bytes, lb.3 of 16
	/// and lb.N = 3.
	/// </summary>
	private void ExecLoadBin(string fileName, CmdNode cc, Action<string, CmdNode> computerErr)
	{
		string path = ResolveDataPath(fileName);
		byte[] all;
		try { all = File.ReadAllBytes(path); }
		catch (IOException) { computerErr.Invoke("Не могу откpыть файл " + fileName, cc); return; }
		catch (UnauthorizedAccessException) { computerErr.Invoke("Не могу откpыть файл " + fileName, cc); return; }
		int idx = 0;
		for (int start = 0; start < all.Length; start += 192)
		{
			int len = Math.Min(192, all.Length - start);
			idx++;
			var rec = new byte[len + 1];
			rec[0] = (byte)len;
			Array.Copy(all, start, rec, 1, len);
			SetDe("lb." + idx, MilezoEncoding.Cp866.GetString(rec), SuperValue.V);
		}
		SetDe("lb.N", "", idx);
	}

	// Относительные имена — от рабочей области.
	private string ResolveDataPath(string name) =>
		Path.IsPathRooted(name) ? name : WorkDirName + name;

	/// <summary>
	/// Does nothing when Accounting or its Extrd is null.
	/// </summary>
	private void SetDe(string key, string s, double n) { Accounting?.Extrd?.Set(key, s, n); }

	/// <summary>
	/// Packs year - 1980, month, day, hour, minute and seconds / 2 into the DOS date and time bit
	/// layout, with the date in the high 16 bits.
	/// </summary>
	private static long ToDosDateTime(DateTime t) =>
		((long)(t.Year - 1980) << 25) | ((long)t.Month << 21) | ((long)t.Day << 16) | ((long)t.Hour << 11) | ((long)t.Minute << 5) | (uint)(t.Second / 2);

	/// <summary>
	/// Returns false for numbers it does not handle, and for SET, PLUS and the SET read without
	/// Accounting or the EXTRD calls without Extrd, so EvalFun reports them as unknown. The default
	/// months are 1 and, in ReadOnly mode, the current month, otherwise 12.
	/// </summary>
	private bool EvalFunAccounting(CmdNode cc, StackElem[] stack, ref int top, Action<string, CmdNode> computerErr)
	{
		double t1 = 1;
		double t2 = Accounting != null && Accounting.ReadOnly ? Accounting.CurrentMonth : 12;
		int fn = cc.NFun;
		switch (fn)
		{
			case 1: case 2: case 3: case 4: case 5: case 6:
			{
				// One optional month on top sets both t1 and t2; 1-3 use t2 and 4-6 use t1 - 1, so
				// by default 4-6 look at month 0.
				if (!PopAccountMonth(cc, stack, ref top, ref t1, ref t2, computerErr)) return true;
				AccountNode? n = stack[top].Acc;
				if (n == null) { computerErr.Invoke(NonNumeric, cc); return true; }
				double r = fn switch
				{
					1 => AccountMath.SKF(n, (int)t2),
					2 => AccountMath.SDF(n, (int)t2),
					3 => AccountMath.SAF(n, (int)t2),
					4 => AccountMath.SKF(n, (int)t1 - 1),
					5 => AccountMath.SDF(n, (int)t1 - 1),
					_ => AccountMath.SAF(n, (int)t1 - 1)
				};
				stack[top] = new StackElem(r, "");
				return true;
			}
			case 7: case 8:
			{
				// Two optional months, the end month t2 on top and the start month t1 below, each
				// rounding into 0..12.
				if (stack[top].Acc == null && !SuperValue.Is(stack[top].R) && !stack[top].IsVarRef)
				{
					t2 = stack[top].R;
					if (!CheckMonth(stack[top].R, cc, computerErr)) return true; top--;
					t1 = stack[top].R;
					if (!CheckMonth(stack[top].R, cc, computerErr)) return true; top--;
				}
				AccountNode? n = stack[top].Acc;
				if (n == null) { computerErr.Invoke(NonNumeric, cc); return true; }
				double r = fn == 7 ? AccountMath.OKF(n, (int)t1, (int)t2) : AccountMath.ODF(n, (int)t1, (int)t2);
				stack[top] = new StackElem(r, "");
				return true;
			}
			case 9:
			{
				if (stack[top].Acc == null && !SuperValue.Is(stack[top].R) && !stack[top].IsVarRef)
				{
					t2 = stack[top].R;
					if (!CheckMonth(stack[top].R, cc, computerErr)) return true; top--;
					t1 = stack[top].R;
					if (!CheckMonth(stack[top].R, cc, computerErr)) return true; top--;
				}
				// Two accounts, na on top and nd below; without Accounting the result is 0.
				AccountNode? na = stack[top].Acc; top--;
				AccountNode? nd = stack[top].Acc;
				if (nd == null || na == null) { computerErr.Invoke(NonNumeric, cc); return true; }
				stack[top] = new StackElem(Accounting?.Cross.FunCross(nd.Name1, na.Name1, (int)t1, (int)t2) ?? 0, "");
				return true;
			}
			case 10: case 11:
			{
				AccountNode? na = stack[top].Acc; top--;
				AccountNode? nd = stack[top].Acc;
				if (nd == null || na == null) { computerErr.Invoke(NonNumeric, cc); return true; }
				// 10 covers month t2 alone and 11 covers months 1 through t2.
				int firstMonth = fn == 10 ? (int)t2 : 1;
				stack[top] = new StackElem(Accounting?.Cross.FunCross(nd.Name1, na.Name1, firstMonth, (int)t2) ?? 0, "");
				return true;
			}
			case 12: case 13: case 14: case 15:
			{
				AccountNode? n = stack[top].Acc;
				if (n == null) { computerErr.Invoke(NonNumeric, cc); return true; }
				// 12 and 13 cover months 1..t2, 14 and 15 month t2 alone.
				double r = fn switch
				{
					12 => AccountMath.OKF(n, 1, (int)t2),
					13 => AccountMath.ODF(n, 1, (int)t2),
					14 => AccountMath.OKF(n, (int)t2, (int)t2),
					_ => AccountMath.ODF(n, (int)t2, (int)t2)
				};
				stack[top] = new StackElem(r, "");
				return true;
			}
			case 19: case 20:  // AS, AA
			{
				AccountNode? nodeBB = stack[top].Acc;
				if (nodeBB == null) { computerErr.Invoke(NonNumeric, cc); return true; }
				// Only top-level accounts are accepted. AA gives Record.NumLink, and AS maps Aflag
				// 128 to 1, 143 to -1, 132 to 0 and anything else to 2.
				if (!ReferenceEquals(nodeBB.Parent, Accounts?.Root))
				{
					computerErr.Invoke(AaAsNotForSubaccounts, cc);
					return true;
				}
				double r;
				if (fn == 20) r = nodeBB.Record.NumLink;
				else r = nodeBB.Aflag switch { 128 => 1, 143 => -1, 132 => 0, _ => 2 };
				stack[top] = new StackElem(r, "");
				return true;
			}
			case 21:
			case 22:  // BP, EP
			{
				double parMe1 = MegaValue;
				double parMe2 = MegaValue;
				// Up to two optional plain numbers on top. Alone, parMe1 is a parameter number
				// 0..9; with two, parMe2 is the parameter and parMe1 a month 0..12.
				if (stack[top].Acc == null && !SuperValue.Is(stack[top].R) && !stack[top].IsVarRef)
				{
					parMe1 = stack[top].R; top--;
				}
				if (stack[top].Acc == null && !SuperValue.Is(stack[top].R) && !stack[top].IsVarRef)
				{
					parMe2 = stack[top].R; top--;
				}
				if (parMe1 != MegaValue)
				{
					if (parMe2 == MegaValue)
					{
						long x = PasOps.Round(parMe1);
						if (x < 0 || x > 9) { computerErr.Invoke(ParamOutOfRange, cc); return true; }
					}
					else
					{
						long x = PasOps.Round(parMe2);
						if (x < 0 || x > 9) { computerErr.Invoke(ParamOutOfRange, cc); return true; }
						if (PasOps.Round(parMe1) < 0) { computerErr.Invoke(MonthLessZero, cc); return true; }
						if (PasOps.Round(parMe1) > 12) { computerErr.Invoke(MonthOverPeriod, cc); return true; }
					}
				}
				AccountNode? subaccount = stack[top].Acc;
				if (subaccount == null) { computerErr.Invoke(NonNumeric, cc); return true; }
				// Only a node without children is accepted.
				if (subaccount.Children.Count != 0)
				{
					computerErr.Invoke(BpEpOnlySubaccounts, cc);
					return true;
				}
				double r;
				// BP uses month t1 - 1 or parMe1 - 1, EP uses month t2 or parMe1; the parameter
				// defaults to 1.
				if (fn == 21)
				{
					if (parMe1 == MegaValue)
						r = AccountMath.PP(Accounts, subaccount.Name1, (int)t1 - 1, 1);
					else if (parMe2 == MegaValue)
						r = AccountMath.PP(Accounts, subaccount.Name1, (int)t1 - 1, (int)parMe1);
					else
						r = AccountMath.PP(Accounts, subaccount.Name1, (int)parMe1 - 1, (int)parMe2);
				}
				else
				{
					if (parMe1 == MegaValue)
						r = AccountMath.PP(Accounts, subaccount.Name1, (int)t2, 1);
					else if (parMe2 == MegaValue)
						r = AccountMath.PP(Accounts, subaccount.Name1, (int)t2, (int)parMe1);
					else
						r = AccountMath.PP(Accounts, subaccount.Name1, (int)parMe1, (int)parMe2);
				}
				stack[top] = new StackElem(r, "");
				return true;
			}
			case 23:  // имя N-го параметра счета
			{
				double p = 1;
				// An optional parameter number 1..9 on top; a subaccount is replaced by its parent
				// before Rest.GetParamName.
				if (stack[top].Acc == null && !SuperValue.Is(stack[top].R) && !stack[top].IsVarRef)
				{
					p = stack[top].R;
					long x = PasOps.Round(p);
					if (x < 1 || x > 9) { computerErr.Invoke(ParamOutOfRange, cc); return true; }
					top--;
				}
				AccountNode? n = stack[top].Acc;
				if (n == null) { computerErr.Invoke(NonNumeric, cc); return true; }
				if (!ReferenceEquals(n.Parent, Accounts?.Root)) n = n.Parent;  // субсчет → его родитель
				string r = n.Rest.GetParamName((int)PasOps.Round(p));
				if (r == "") r = " ";
				stack[top] = new StackElem(SuperValue.V, r);
				return true;
			}
			case 38:  // имя субсчета по номеру
			{
				double num = stack[top].R;
				if (stack[top].Acc != null || SuperValue.Is(num))
				{
					computerErr.Invoke(NonNumeric, cc);
					return true;
				}
				// The number is 1-based, so 1 gives Children[0]; a number past the child count
				// reports NoSuchSubaccount.
				long x = PasOps.Round(num);
				if (x < 1) { computerErr.Invoke(SubaccountNumBelowOne, cc); return true; }
				top--;
				AccountNode? na = stack[top].Acc;
				if (na == null) { computerErr.Invoke(NonNumeric, cc); return true; }
				if (na.Children.Count == 0)
				{
					computerErr.Invoke(NoSubaccounts1 + na.Name1 + NoSubaccounts2, cc);
					return true;
				}
				if (x > na.Children.Count) { computerErr.Invoke(NoSuchSubaccount, cc); return true; }
				stack[top] = new StackElem(SuperValue.V, na.Children[(int)x - 1].Name1);
				return true;
			}
			case 47:  // существует ли счет
				// Tests the element pushed after 'º': 1 when it holds an account. Clearing
				// _exPrecaution makes later lookups fail again.
				stack[top] = new StackElem(stack[top].Acc != null ? 1.0 : 0.0, "");
				_exPrecaution = false;
				return true;
			case 61:  // SET
			case 63:  // PLUS
				{
					// The stack holds the account, then a prefix string, then the value on top;
					// the key is RepSpa(prefix) + space + account name.
					if (Accounting == null) return false;
					if (stack[top].IsVarRef || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); return true; }
					double paramNum = stack[top].R;
					string paramName = stack[top].St;
					top--;
					if (!SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); return true; }
					string pref = stack[top].St;
					top--;
					AccountNode? node = stack[top].Acc;
					if (node == null) { computerErr.Invoke(NonNumeric, cc); return true; }
					string nodeName = node.Name1;
					int month = _mcInt;
					int day = _dcInt;
					// Outside ReadOnly mode only account "%" is allowed and month and day are 0;
					// in ReadOnly mode "%" is refused and MC and DC from the start of the run are
					// used.
					if (!Accounting.ReadOnly)
					{
						if (nodeName != "%") { computerErr.Invoke(SetPlusOnlyPercentInForms, cc); return true; }
						month = day = 0;
					}
					else if (nodeName == "%") { computerErr.Invoke(SetPlusNoPercentInCoefficients, cc); return true; }
					string pm = ExtraStore.RepSpa(pref) + " " + nodeName;
					if (fn == 61)
					{
						Accounting.Extra.SetValue(pm, paramName, paramNum, month, day);
					}
					else
					{
						// PLUS appends to a stored string or adds to a stored number; a missing
						// entry acts as the number 0, so adding a string to it reports
						// PlusIncompatible. Both SET and PLUS leave 0 on the stack.
						bool found = Accounting.Extra.TryGetValue(pm, month, day, out double oldValue, out string oldText);
						bool oldString = found && SuperValue.Is(oldValue);
						bool addingString = SuperValue.Is(paramNum);
						if (oldString && addingString) Accounting.Extra.SetValue(pm, oldText + paramName, SuperValue.V, month, day);
						else if (!oldString && !addingString) Accounting.Extra.SetValue(pm, "", paramNum + (found ? oldValue : 0), month, day);
						else { computerErr.Invoke(PlusIncompatible, cc); return true; }
					}
					stack[top] = new StackElem(0, "");
					return true;
				}
			case 62:  // чтение значения, заданного SET
				{
					if (Accounting == null) return false;
					int month, day;
					int p = 0;
					double p1v = 0, p2v = 0;
					// Up to two plain numbers on top give the date: one is the month with day 31;
					// two are the day on top and the month below it. Without them, ReadOnly mode
					// uses MC and DC from the start of the run and other modes month 12, day 31; a
					// missing entry reads as 0.
					while (stack[top].Acc == null && !SuperValue.Is(stack[top].R) && !stack[top].IsVarRef && p < 2)
					{
						if (p == 0) p1v = stack[top].R; else p2v = stack[top].R;
						top--;
						p++;
					}
					if (p == 0)
					{
						if (Accounting.ReadOnly) { month = _mcInt; day = _dcInt; }
						else { month = 12; day = 31; }
					}
					else if (p == 1)
					{
						month = (int)p1v;
						day = 31;
					}
					else
					{
						month = (int)p2v;
						day = (int)p1v;
					}
					if (!SuperValue.Is(stack[top].R))
					{ computerErr.Invoke(" Непpавильные паpаметpы функции SET", cc); return true; }
					string pref = stack[top].St;
					top--;
					AccountNode? node = stack[top].Acc;
					if (node == null) { computerErr.Invoke(NonNumeric, cc); return true; }
					string pm = ExtraStore.RepSpa(pref) + " " + node.Name1;
					if (Accounting.Extra.TryGetValue(pm, month, day, out double rr, out string ss))
						stack[top] = new StackElem(rr, ss);
					else
						stack[top] = new StackElem(0, "");
					return true;
				}
			case 39:  // форматирование числа
			{
				// Pops decimals, then width, then the value, and formats it with the current
				// FullAccuracyMode and CommaNumbersMode.
				double decimals = stack[top].R;
				if (SuperValue.Is(decimals) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); return true; }
				top--;
				double width = stack[top].R;
				if (SuperValue.Is(width) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); return true; }
				top--;
				double value = stack[top].R;
				if (SuperValue.Is(value) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); return true; }
				stack[top] = new StackElem(SuperValue.V, FstFormat.Fst(value, (int)PasOps.Round(width), (int)PasOps.Round(decimals), FullAccuracyMode, CommaNumbersMode));
				return true;
			}
			case 79:  // имя пользователя
				stack[++top] = new StackElem(SuperValue.V, UserName);
				return true;
			case 82:  // CT — значение из контекста запроса
				{
					// Refused when Accounting is ReadOnly; a missing key gives a single space.
					if (Accounting != null && Accounting.ReadOnly)
					{
						computerErr.Invoke("Функцию CT (Context) можно вызывать только из отчетных фоpм", cc);
						return true;
					}
					if (!SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); return true; }
					string key = stack[top].St;
					stack[top] = new StackElem(SuperValue.V, RequestContext != null && RequestContext.TryGetValue(key, out string? v) ? v : " ");
					return true;
				}
			case 98:
				if (!SuperValue.Is(stack[top].R))
				{
					computerErr.Invoke(NonString, cc);
					return true;
				}
				stack[top] = new StackElem(UsersToExtrd?.Invoke(stack[top].St) ?? 0, "");
				return true;
			case 96:
				{
					if (!SuperValue.Is(stack[top].R))
					{
						computerErr.Invoke(NonString, cc);
						return true;
					}
					string key = stack[top].St;
					stack[top] = new StackElem(SuperValue.V, JournalQuery?.Invoke(key) ?? "I/O error");
					return true;
				}
			case 97:  // [TF] — дерево видов операций в поля tf.*
				if (!SuperValue.Is(stack[top].R))
				{
					computerErr.Invoke(NonString, cc);
					return true;
				}
				stack[top] = new StackElem(RulesToExtrd?.Invoke(stack[top].St) ?? 0, "");
				return true;
			case 69:  // наличие фактов в диапазоне месяцев
				{
					// Months must lie within 0..12, with a small tolerance, and the first may not
					// exceed the second. The result is 0 when StoreFactsFlags is null or any month
					// 1..12 in the range has a false flag, otherwise 1; month 0 never changes it.
					double l2 = stack[top].R;
					if (SuperValue.Is(l2) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); return true; }
					top--;
					double l1 = stack[top].R;
					if (SuperValue.Is(l1) || stack[top].Acc != null) { computerErr.Invoke(NonNumeric, cc); return true; }
					if (l1 < -0.01 || l1 > 12.01 || l2 < -0.01 || l2 > 12.01) { computerErr.Invoke("Номеp месяца вне диапазона 1..12", cc); return true; }
					long ll1 = PasOps.Round(l1), ll2 = PasOps.Round(l2);
					if (ll2 < ll1) { computerErr.Invoke("Пеpвый месяц больше втоpого", cc); return true; }
					bool[]? sf = Accounting?.StoreFactsFlags;
					double r = 1;
					for (long k = ll1; k <= ll2; k++)
					{
						if (sf == null || (k >= 1 && k <= 12 && !sf[k - 1])) r = 0;
					}
					stack[top] = new StackElem(r, "");
					return true;
				}
			case 29:  // комментарий текущего документа
				// Without a current document the fixed text "*** [CO] ***" is pushed.
				stack[++top] = new StackElem(SuperValue.V, Accounting?.CurrentDoc is {} doc ? Journal.UnikeyStamp.SelectCommentFromComment(doc.Comment) : "*** [CO] ***");
				return true;
			case 105:  // UnicFile — уникальное имя файла
				stack[++top] = new StackElem(SuperValue.V, UnicFile());
				return true;
			case 64:  // IsS — строковое ли значение
				// Never an error: 1 for a string-kind value, 0 otherwise.
				stack[top] = new StackElem(SuperValue.Is(stack[top].R) ? 1 : 0, "");
				return true;
			case 113:
				if (!SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); return true; }
				stack[top] = new StackElem(SuperValue.V, Box.RussLett.Siw(stack[top].St));
				return true;
			case 114:
				if (!SuperValue.Is(stack[top].R)) { computerErr.Invoke(NonString, cc); return true; }
				stack[top] = new StackElem(SuperValue.V, Box.RussLett.Swi(stack[top].St));
				return true;
			case 65:  // успешен ли поиск факта
				stack[++top] = new StackElem(Accounting?.Facts.SearchSuccess == true ? 1 : 0, "");
				return true;
			case 66:
				stack[++top] = new StackElem(Accounting?.Facts.SearchYear ?? 0, "");
				return true;
			case 67:
				stack[++top] = new StackElem(Accounting?.Facts.SearchMonth ?? 0, "");
				return true;
			case 68:
				stack[++top] = new StackElem(Accounting?.Facts.SearchDay ?? 0, "");
				return true;
			case 80:
				stack[++top] = new StackElem(Accounting?.Facts.Selected ?? 0, "");
				return true;
			case 81:
				stack[++top] = new StackElem(Accounting?.Facts.Found ?? 0, "");
				return true;
			case 86:  // целое число в строку без проверки типа
				{
					// Like function 83, but a value that is not a plain number is left unchanged
					// instead of raising an error.
					double r = stack[top].R;
					if (SuperValue.Is(r) || stack[top].Acc != null) return true;
					if (r < -2.147483647e9 || r > 2.147483647e9) { computerErr.Invoke(TooBig, cc); return true; }
					stack[top] = new StackElem(SuperValue.V, PasOps.Round(r).ToString(CultureInfo.InvariantCulture));
					return true;
				}
			case 87:  // запись в EXTRD
				{
					if (Accounting?.Extrd == null) return false;
					// The value is on top and the key string below it; both parts of the value go
					// to EXTRD and 0 replaces the key.
					double n = stack[top].R;
					string s = stack[top].St;
					top--;
					Accounting.Extrd.Set(stack[top].St, s, n);
					stack[top] = new StackElem(0, "");
					return true;
				}
			case 88:  // чтение из EXTRD
				{
					if (Accounting?.Extrd == null) return false;
					// The stored number and text are pushed as one element.
					var (s, n) = Accounting.Extrd.Get(stack[top].St);
					stack[top] = new StackElem(n, s);
					return true;
				}
			case 90:  // штамп документа
			{
				string res;
				if (Accounting?.CurrentDoc == null) res = "* * * STAMP * * *";
				else
				{
					// Mode 1 gives the user, 2 the time, and 3 the out value of SelectUniKey_
					// followed by its return value; other modes, or no current document, give the
					// fixed stamp text.
					string coms = Accounting.CurrentDoc.Comment;
					long k = PasOps.Round(stack[top].R);
					if (k == 1) res = Journal.UnikeyStamp.SelectUserFromComment(coms);
					else if (k == 2) res = Journal.UnikeyStamp.SelectTimeFromComment(coms);
					else if (k == 3)
					{
						string res2 = Journal.UnikeyStamp.SelectUniKey_(coms, out string resKe);
						res = resKe + res2;
					}
					else res = "* * * STAMP * * *";
				}
				stack[top] = new StackElem(SuperValue.V, res);
				return true;
			}
			default: return false;
		}
	}

	private bool PopAccountMonth(CmdNode cc, StackElem[] stack, ref int top, ref double t1, ref double t2, Action<string, CmdNode> computerErr)
	{
		// Only a plain number on top counts as a month; an account, string or variable reference
		// leaves the defaults. Returns false after a bad month has been reported.
		if (stack[top].Acc == null && !SuperValue.Is(stack[top].R) && !stack[top].IsVarRef)
		{
			t2 = stack[top].R;
			t1 = t2;
			if (!CheckMonth(t2, cc, computerErr)) return false;
			top--;
		}
		return true;
	}

	private bool CheckMonth(double m, CmdNode cc, Action<string, CmdNode> computerErr)
	{
		// Accepts months that round to 0..12, so month 0 is allowed.
		if (PasOps.Round(m) < 0) { computerErr.Invoke(MonthLessZero, cc); return false; }
		else if (PasOps.Round(m) > 12) { computerErr.Invoke(MonthOverPeriod, cc); return false; }
		return true;
	}

	private string ResolveStarName(string ls)
	{
		// Reads the variable named by the second and third chars of ls, with a missing char
		// becoming '?'; e.g. "*ab" reads AB and "*a" reads A?.
		char c1 = ls.Length > 1 ? MilezoAscii.UpCase(ls[1]) : '?';
		char c2 = ls.Length > 2 ? MilezoAscii.UpCase(ls[2]) : '?';
		return Trunc10Despace(_vars.GetS(c1, c2));
	}

	private static string Trunc10Despace(string s)
	{
		// Cuts before removing spaces, so the result can be shorter than 10 chars; e.g. "AB CD
		// EFGH IJ" becomes "ABCDEFGH".
		if (s.Length > 10) s = s[..10];
		return s.Replace(" ", "");
	}

	private void ExecFact(CmdNode cc, StackElem[] stack, ref int top, Action<string, CmdNode> computerErr)
	{
		// Allowed only when Accounting exists and is ReadOnly; both failures report the same
		// message.
		if (Accounting == null)
		{
			computerErr.Invoke(FactOnlyInCoefficients, cc);
			return;
		}
		if (!Accounting.ReadOnly)
		{
			computerErr.Invoke(FactOnlyInCoefficients, cc);
			return;
		}
		// The top holds the count, then that many values, popped last first and reversed so
		// StoreFact gets them in source order. The date comes from YC, MC and DC as they are now,
		// not from the values cached at run start.
		int count = (int)stack[top--].R;
		var values = new List<ValueTuple<bool, string, double>>(count);
		for (int i = 0; i < count; i++)
		{
			values.Add(SuperValue.Is(stack[top].R) ? (true, stack[top].St, SuperValue.V) : (false, "", stack[top].R));
			top--;
		}
		values.Reverse();
		Accounting.Facts.StoreFact(
			PasOps.Round32(_vars.GetR('Y', 'C')),
			PasOps.Round32(_vars.GetR('M', 'C')),
			PasOps.Round32(_vars.GetR('D', 'C')),
			values);
	}

	private void ExecSearch(CmdNode cc, int mode, StackElem[] stack, ref int top, Action<string, CmdNode> computerErr)
	{
		// Without Accounting it returns without popping any arguments.
		if (Accounting == null) return;
		int count = (int)stack[top--].R;
		List<SearchElem> elems;
		if (count == 333)  // условия поиска по номерам полей факта
		{
			// Count 333 selects field-numbered conditions: n pairs of value on top and field
			// number 1..32 below it; fields not mentioned keep kind 2.
			int n = (int)stack[top--].R;
			var subst = new SearchElem[32];
			for (int k = 0; k < 32; k++) subst[k] = new SearchElem(2, false, "", 0, (' ', ' '));
			for (int k = 0; k < n; k++)
			{
				double rr = stack[top].R;
				string str = stack[top].St;
				top--;
				double nn = stack[top].R;
				if (SuperValue.Is(nn))
				{ computerErr.Invoke(" пеpвое выpажение в скобках должно выдавать число (номеp поля факта)", cc); return; }
				if (nn < 0.99 || nn > 32.1)
				{ computerErr.Invoke(" номеp поля факта вне диапазона 1..32", cc); return; }
				int field = (int)PasOps.Round(nn);
				subst[field - 1] = new SearchElem(1, SuperValue.Is(rr), str, rr, (' ', ' '));
				top--;
			}
			Accounting.Facts.DoSearch(subst, mode, _vars);
			return;
		}
		elems = new List<SearchElem>(count);
		for (int i = 0; i < count; i++)
		{
			// Otherwise each argument has its kind on top: 0 is a variable reference, 1 a value, 3
			// a pattern, and anything else becomes the same kind 2 entry that "??" produces.
			int kind = (int)stack[top].R;
			top--;
			if (kind == 0)
			{
				var (v1, v2) = stack[top].VarRef;
				elems.Add(new SearchElem(0, false, "", 0, (v1, v2)));
			}
			else if (kind == 1)
			{
				bool isString = SuperValue.Is(stack[top].R);
				elems.Add(new SearchElem(1, isString, stack[top].St, stack[top].R, (' ', ' ')));
			}
			else if (kind == 3)  // шаблон: ?? — любое значение, ?x / ?xy — ссылка на переменную
			{
				double r = stack[top].R;
				string s = stack[top].St;
				bool match;
				// A string "?x" or "?xy", with a letter x and a letter or digit y, becomes a
				// variable reference (x, '?') or (x, y); "??" becomes kind 2, and anything else,
				// including "??z", is a plain value.
				if (SuperValue.Is(r) && s.Length >= 2 && s.Length <= 3 && s[0] == '?')
				{
					if (s[1] != '?')
					{
						char w = MilezoAscii.UpCase(s[1]);
						match = w >= 'A' && w <= 'Z';
					}
					else match = true;
				}
				else match = false;
				if (match && s.Length != 2)
				{
					if (s[1] == '?') match = false;
					else
					{
						char w = MilezoAscii.UpCase(s[2]);
						match = w is (>= 'A' and <= 'Z') or (>= '0' and <= '9');
					}
				}
				if (match)
				{
					if (s[1] == '?')
						elems.Add(new SearchElem(2, false, "", 0, (' ', ' ')));
					else if (s.Length == 2)
						elems.Add(new SearchElem(0, false, "", 0, (MilezoAscii.UpCase(s[1]), '?')));
					else
						elems.Add(new SearchElem(0, false, "", 0, (MilezoAscii.UpCase(s[1]), MilezoAscii.UpCase(s[2]))));
				}
				else
					elems.Add(new SearchElem(1, SuperValue.Is(r), s, r, (' ', ' ')));
			}
			else elems.Add(new SearchElem(2, false, "", 0, (' ', ' ')));
			// Pops the value slot; the kind slot was popped above.
			top--;
		}
		// Arguments were popped last first, so reversing restores source order.
		elems.Reverse();
		Accounting.Facts.DoSearch(elems, mode, _vars);
	}

	private void EvalTable(CmdNode cc, StackElem[] stack, ref int top, Action<string, CmdNode> computerErr)
	{
		// Takes cc.M arguments in source order: subcommand, table name, then operands. A
		// TableFunctionException from any step becomes a run error; on success 0 is pushed.
		var args = new StackElem[cc.M];
		for (int i = cc.M - 1; i >= 0; i--) args[i] = stack[top--];
		try
		{
			// The subcommand is matched in upper case, and table names ignore case through the
			// dictionary comparer.
			string sub = TableString(args[0], "подкоманда").ToUpperInvariant();
			string name = TableString(args[1], "имя таблицы");
			switch (sub)
			{
				case "OPEN":
					if (_tables.ContainsKey(name)) throw new TableFunctionException("Таблица с таким именем уже открыта");
					_tables.Add(name, new ActiveTable(
						new TableRenderer(args.Length == 3 ? TableRenderer.ParseStyle(TableString(args[2], "стиль рамки")) : TableBorderStyle.Single),
						cc));
					break;
				case "COLUMN":
				{
					// After the title and width, an optional fifth argument is an alignment or
					// "WRAP" when it is a string, or decimals with right alignment when it is a
					// number. With a sixth, the fifth is the alignment and the sixth is "wrap" or
					// the decimals.
					var align = TableColumnAlignment.Left;
					int? decimals = null;
					bool wrap = false;
					if (args.Length >= 5 && SuperValue.Is(args[4].R))
					{
						string kind = TableString(args[4], "выравнивание").ToUpperInvariant();
						if (kind == "WRAP")
						{
							wrap = true;
						}
						else
						{
							align = TableRenderer.ParseAlignment(kind);
						}
					}
					else if (args.Length >= 5)
					{
						align = TableColumnAlignment.Right;
						decimals = TableDecimals(args[4]);
					}
					if (args.Length == 6)
					{
						align = TableRenderer.ParseAlignment(TableString(args[4], "выравнивание"));
						var fourth = args[5];
						if (SuperValue.Is(fourth.R) && TableString(fourth, "параметр колонки").Equals("wrap", StringComparison.OrdinalIgnoreCase)) wrap = true;
						else decimals = TableDecimals(fourth);
					}
					GetTable(name).Renderer.AddColumn(
						TableString(args[2], "заголовок колонки"),
						TableWidth(args[3]), align, decimals, wrap);
					break;
				}
				case "HEADER":
					// The header alignment defaults to centre.
					WriteTableLines(GetTable(name).Renderer.Header(
						args.Length == 3 ? TableRenderer.ParseAlignment(TableString(args[2], "выравнивание заголовка")) : TableColumnAlignment.Center));
					break;
				case "ROWSEP":
					GetTable(name).Renderer.EnableRowSeparators();
					break;
				case "ROW":
				{
					// Each remaining argument becomes a cell; numbers are formatted using
					// CommaNumbersMode.
					var cells = new TableCell[args.Length - 2];
					for (int i = 2; i < args.Length; i++) cells[i - 2] = TableCellValue(args[i]);
					WriteTableLines(GetTable(name).Renderer.Row(cells, CommaNumbersMode));
					break;
				}
				case "CLOSE":
					WriteTableLines(GetTable(name).Renderer.Close());
					// Removing the table after CLOSE keeps the end-of-run check from reporting it.
					_tables.Remove(name);
					break;
				default:
					throw new TableFunctionException("Неизвестная подкоманда функции [table]");
			}
			stack[++top] = new StackElem(0, "");
		}
		catch (TableFunctionException e)
		{
			computerErr.Invoke(e.Message, cc);
		}
	}

	private ActiveTable GetTable(string name)
	{
		// Unknown names throw, which EvalTable turns into a run error.
		if (!_tables.TryGetValue(name, out var table)) throw new TableFunctionException("Таблица с указанным именем не открыта");
		return table;
	}

	private static string TableString(StackElem value, string purpose)
	{
		// Throws unless the value is a string-kind value that is neither an account nor a variable
		// reference.
		if (!SuperValue.Is(value.R) || value.Acc != null || value.IsVarRef)
			throw new TableFunctionException("Аргумент функции [table] (" + purpose + ") должен быть строкой");
		return value.St;
	}

	private static TableCell TableCellValue(StackElem value)
	{
		// Strings become text cells; numbers must be finite.
		if (value.Acc != null || value.IsVarRef) throw new TableFunctionException("Значение ячейки таблицы должно быть строкой или числом");
		if (SuperValue.Is(value.R)) return new TableCell(TableString(value, "значение ячейки"), 0, false);
		if (!double.IsFinite(value.R)) throw new TableFunctionException("Числовое значение ячейки таблицы должно быть конечным");
		return new TableCell("", value.R, true);
	}

	private static int TableDecimals(StackElem value)
	{
		// Accepts whole numbers 0..22 only.
		if (SuperValue.Is(value.R) || value.Acc != null || value.IsVarRef || !double.IsFinite(value.R) || value.R != Math.Truncate(value.R) || value.R < 0 || value.R > 22)
			throw new TableFunctionException("Точность числовой колонки должна быть целым числом от 0 до 22");
		return (int)value.R;
	}

	private static int TableWidth(StackElem value)
	{
		// Accepts whole numbers 1..255 only.
		if (SuperValue.Is(value.R) || value.Acc != null || value.IsVarRef || !double.IsFinite(value.R) || value.R != Math.Truncate(value.R) || value.R < 1 || value.R > 255)
			throw new TableFunctionException("Ширина колонки таблицы должна быть целым числом от 1 до 255");
		return (int)value.R;
	}

	private void WriteTableLines(IReadOnlyList<string> lines)
	{
		// Each table line starts fresh: pending text in _line is ended first, and every table line
		// ends its own line.
		foreach (string l in lines)
		{
			if (_line.Length > 0) WriteLineOut();
			WriteOut(l);
			WriteLineOut();
		}
	}

	/// <summary>
	/// A stack slot holding a number and text, an account node, or a variable reference. A value
	/// whose R satisfies SuperValue.Is is handled as a string throughout this class. Text is cut to
	/// 255 chars on construction, so a 300-char join keeps its first 255.
	/// </summary>
	private readonly struct StackElem
	{
		public readonly double R;
		public readonly string St;
		public readonly AccountNode? Acc;
		public readonly (char, char) VarRef;
		public bool IsVarRef { get; }

		public StackElem(double r, string st)
		{
			R = r; St = Trunc255(st); Acc = null; VarRef = (' ', ' '); IsVarRef = false;
		}
		internal static string Trunc255(string s) => s.Length <= 255 ? s : s[..255];

		public StackElem(AccountNode acc)
		{
			R = 0; St = ""; Acc = acc; VarRef = (' ', ' '); IsVarRef = false;
		}

		public StackElem(char c1, char c2)
		{
			R = 0; St = ""; Acc = null; VarRef = (c1, c2); IsVarRef = true;
		}
	}

	/// <summary>
	/// N is the highest index written, not the element count; elements are sparse.
	/// </summary>
	private sealed class FormArray
	{
		public long N;
		public readonly Dictionary<long, (double R, string? S)> Elements = new();
	}

	/// <summary>
	/// Keeps the OPEN node so an unclosed table is reported at its position.
	/// </summary>
	private sealed class ActiveTable
	{
		public ActiveTable(TableRenderer renderer, CmdNode openNode)
		{
			Renderer = renderer;
			OpenNode = openNode;
		}
		public TableRenderer Renderer { get; }
		public CmdNode OpenNode { get; }
	}
	// Накопление ошибки выполнения с позицией в исходном тексте
	private sealed class ErrorState
	{
		/// <summary>
		/// Holds the latest reported error; a later report replaces an earlier one.
		/// </summary>
		public string? error;
		public int errorPos;
		public int errorLineNum;
		/// <summary>
		/// Messages starting with "Q-" are kept verbatim; others get a "line:pos" prefix with
		/// exactly one separating space, e.g. SrcLine 7 and SrcPos 3 with " Деление на 0" give "7:3
		/// Деление на 0".
		/// </summary>
		internal void Report(string s, CmdNode cc)
		{
			if (s.StartsWith("Q-", StringComparison.Ordinal))
				error = s;
			else
			{
				string linepos = cc.SrcLine + ":" + cc.SrcPos;
				error = linepos + (s.Length > 0 && s[0] == ' ' ? s : " " + s);
			}
			errorPos = cc.SrcPos;
			errorLineNum = cc.SrcLine;
		}
	}
}
