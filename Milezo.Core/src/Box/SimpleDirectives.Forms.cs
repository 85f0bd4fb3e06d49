/*
 * Handles the R, G and E directives. Each authenticates the header's user and password and looks
 * up the rights entry. It then checks the accounting balance and either runs a form or evaluates
 * an expression, adding output lines to the result. R runs a named form from the loaded form body
 * and tries a response cache first; G runs a form body carried in the request after writing it to
 * a temporary file; E evaluates one expression. The form runner, cache and variable block are
 * created lazily and kept between requests, so the callbacks carrying per-request data are
 * reassigned before every run.
 */
using Milezo.Core.Accounting;
using Milezo.Core.CompUnit;
using Milezo.Core.Forms;
using Milezo.Core.Trees;

namespace Milezo.Core.Box;

/// <summary>Директивы запуска форм R/G и вычисления выражений E.</summary>
public sealed partial class SimpleDirectives
{
	/// <summary>
	/// Order matters here: authentication, the per-form right check and the cache lookup come
	/// before the balance is loaded, so a cached reply is returned without touching the balance;
	/// after a real run the reply is stored together with the elapsed ticks.
	/// </summary>
	void DirectiveR(string s, RequestHeader header, DispatchResult result)
	{
		var lines = result.Lines;
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		// Authenticate gives a 1-based index into Users, and anything not above 0 is a failure;
		// every failure yields the same bad-command error.
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			lines.Add(E04BadCommand);
			return;
		}

		var answers = new List<string>();
		string form = s;
		// The form name is the text before the first space. Answers are parsed only when something
		// nonblank follows it, and they are read from the header's raw line rather than from s.
		int sp = s.IndexOf(' ');
		if (sp >= 0)
		{
			string rest = s.Substring(sp);
			form = s.Substring(0, sp);
			if (!IsEmpty(rest))
				ParseRawAnswers(header, answers);
		}

		// askedForm keeps the name as the client wrote it and is passed to the runner beside the
		// upper-cased name used for the right check and the run.
		string askedForm = form;
		form = UpCaseAscii(form);
		if (!UserRightR(entry, form))
		{
			lines.Add("E-03: нет пpава на запуск фоpмы " + form);
			return;
		}

		// Тот же запрос после последнего изменения данных получает ответ из кэша (CACHE/CONFIG.TXT).
		_formCache ??= new FormResponseCache(_workDirName);
		// On a hit TryCopy has already filled result; the same header is handed to Store after a
		// real run.
		if (_formCache.TryCopy(header, result))
			return;
		long startTicks = _stats.TicksSinceStart;
		EnsureBalance();
		// A balance that loaded with errors stops the run with its error text; a null balance is
		// let through and the runner then gets no accounting runtime.
		if (_balance != null && !_balance.DsOk)
		{
			lines.Add(BalanceErrorPrefix + _balance.ErrorText);
			return;
		}

		EnsureFormBody();
		// The runner is shared by all requests, but the three callbacks capture this request's
		// header and rights entry, so they must be reset before each Run.
		_formRunner ??= new FormRunner(_workDirName, _accounts, BoxDirPath);
		_formRunner.Accounting = _balance?.Runtime;
		_formRunner.UsersToExtrd = OutRightsToExtrd;
		_formRunner.RulesToExtrd = mode => OutRulesToExtrd(mode, entry);
		_formRunner.JournalQuery = qs => JournalQueryForForms(qs, header, entry);
		var ctx = BuildRequestContext(header);
		var runResult = _formRunner.Run(form, _formBody!, answers, header.ForMF, header.ForML, header.ForDF, header.ForDL,
			header.CommaNumbersMode, header.FullAccuracyMode, _trueMonth, _date.TrueDay, _date.Year, _clock, header.User, askedForm, ctx,
			header.ServerFilter1, header.ServerFilter2);
		lines.AddRange(runResult.Lines);
		// Any trailing fragment from the run travels separately from the lines.
		result.TrailingFragment = runResult.Trailing;
		_formCache.Store(header, form, result, _stats.TicksSinceStart - startTicks);
	}

	void DirectiveG(string s, RequestHeader header, DispatchResult result)
	{
		var lines = result.Lines;
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			lines.Add(E04BadCommand);
			return;
		}

		// G runs arbitrary form text, so it requires the right for the form name ALL rather than a
		// right for one named form.
		if (!UserRightR(entry, "ALL"))
		{
			lines.Add("E-03: нет пpава на использование диpективы G");
			return;
		}

		var answers = new List<string>();
		int sp = s.IndexOf(' ');
		if (sp >= 0 && !IsEmpty(s.Substring(sp)))
			ParseRawAnswers(header, answers);

		// Тело формы приходит в запросе и пишется во временный файл.
		string file = _workDirName + "TEMP~~~~.RPT";
		try
		{
			using var stream = File.Create(file);
			if (header.FormBodyLines != null)
				foreach (var line in header.FormBodyLines)
				{
					stream.Write(line);
					stream.WriteByte((byte)'\r');
					stream.WriteByte((byte)'\n');
				}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			lines.Add("E-34: не могу создать TEMP~~~~.RPT");
			return;
		}

		EnsureBalance();
		if (_balance != null && !_balance.DsOk)
		{
			lines.Add(BalanceErrorPrefix + _balance.ErrorText);
			return;
		}

		// Unlike R, G neither loads the form body nor consults the response cache.
		_formRunner ??= new FormRunner(_workDirName, _accounts, BoxDirPath);
		_formRunner.Accounting = _balance?.Runtime;
		_formRunner.UsersToExtrd = OutRightsToExtrd;
		_formRunner.RulesToExtrd = mode => OutRulesToExtrd(mode, entry);
		_formRunner.JournalQuery = qs => JournalQueryForForms(qs, header, entry);
		var ctx = BuildRequestContext(header);
		var runResult = _formRunner.RunFromFile(file, answers, header.ForMF, header.ForML, header.ForDF, header.ForDL,
			header.CommaNumbersMode, header.FullAccuracyMode, _trueMonth, _date.TrueDay, _date.Year, _clock, header.User, ctx, header.ServerFilter1, header.ServerFilter2);
		lines.AddRange(runResult.Lines);
		result.TrailingFragment = runResult.Trailing;
	}

	/// <summary>
	/// [TF]: строки дерева видов операций (как T) в поля tf.1…tf.N, их баллоны в tfb.*;
	/// '+' — всё дерево без фильтра ветвей. Возвращает число строк.
	/// </summary>
	double OutRulesToExtrd(string mode, RightsEntry entry)
	{
		// Without a balance runtime or its extrd store the callback reports 0 rows and sets no
		// fields.
		var extrd = _balance?.Runtime?.Extrd;
		if (extrd == null)
			return 0;
		EnsureTreeCompiled();
		// Clearing runs before any new row is written, and the tree must compile before rows are
		// taken from it.
		ClearRulesInExtrd(extrd);
		var rows = RulesOutliner.OutRulesToExtrd(_casTree!, entry.Branches, all: mode == "+");
		// Example: 3 rows set tf.1 to tf.3, tfb.1 to tfb.3 (empty where a row has no balloon), and
		// tf.N gets the number 3.
		for (int i = 1; i <= rows.Count; i++)
		{
			extrd.Set("tf." + i, rows[i - 1].Line, RafineRfz);
			extrd.Set("tfb." + i, rows[i - 1].Balloon ?? "", RafineRfz);
		}
		extrd.Set("tf.N", "", rows.Count);
		return rows.Count;
	}

	/// <summary>
	/// Splits the raw request line from the 1-based position ReqAreaI on the '·' separator: each
	/// '·' opens a new answer, characters before the first '·' are dropped and so is the final
	/// answer. Example: '·a·b·' gives ["a", "b"].
	/// </summary>
	static void ParseRawAnswers(RequestHeader header, List<string> answers)
	{
		string s = header.RawLine;
		for (int i = header.ReqAreaI; i <= s.Length; i++)
		{
			if (s[i - 1] == '·')
				answers.Add("");
			else if (answers.Count > 0)
				answers[answers.Count - 1] += s[i - 1];
		}

		if (answers.Count > 0)
			answers.RemoveAt(answers.Count - 1);
	}

	/// <summary>
	/// Контекст запроса (пары имя—значение); null, если в запросе контекста нет.
	/// </summary>
	static Dictionary<string, string>? BuildRequestContext(RequestHeader header)
	{
		// No context pairs gives null, not an empty dictionary; names compare ordinally, empty
		// names are skipped and a repeated name keeps its last value.
		if (header.ContextCounter <= 0)
			return null;
		var dict = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var item in header.Contexts)
			if (item.F.Length > 0)
				dict[item.F] = item.V;
		return dict;
	}

	/// <summary>
	/// Compiles the operation tree once and keeps the result; a missing tree or a compile error is
	/// thrown as a marked fatal server error instead of being sent to the client.
	/// </summary>
	void EnsureTreeCompiled()
	{
		if (_compiledTree != null)
			return;
		if (_casTree == null)
			throw ServerFatal.Mark(new InvalidDataException("Дерево видов операций не загружено (CAS.RUL)."));
		_compiledTree = CasTreeCompiler.Compile(_casTree, _workDirName);
		if (_compiledTree.ErrorText != null)
			throw ServerFatal.Mark(new InvalidDataException($"Ошибка компиляции дерева видов операций: {_compiledTree.ErrorText}"));
	}

	/// <summary>
	/// E: вычисляет выражение языка форм и возвращает значение.
	/// </summary>
	void DirectiveE(string s, RequestHeader header, List<string> result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			result.Add(E04BadCommand);
			return;
		}

		EnsureBalance();
		if (_balance != null && !_balance.DsOk)
		{
			result.Add(BalanceErrorPrefix + _balance.ErrorText);
			return;
		}

		// The variable block is built once from the date and clock and then reused by every later
		// E request.
		_varBlock ??= VarBlock.ForStartup(_date, _clock);
		var evalResult = EvalExpr.Eval(s, _varBlock, entry.RightE, _workDirName, _balance?.Runtime, header.User);
		if (evalResult.Error != null)
		{
			result.Add(evalResult.Error);
			return;
		}

		// The value is formatted as a fixed-point number of width 33 with 22 decimals before
		// StripNumStr is applied.
		result.Add(StripNumStr(CPrintf.Fixed(evalResult.Value, 33, 22)));
	}
}
