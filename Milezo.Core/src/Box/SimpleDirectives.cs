/*
 * Routes channel requests to the directive handlers and keeps the state they share. That state is
 * the rights table, the account and operation trees, the journal opened on first use, the balance
 * engine with per-month validity flags, and pending account-plan saves. Dispatch checks the
 * directive letter and its spacing, runs the handler, then records timing statistics for
 * authenticated users. Data changes mark months stale; RebuildBalance recompiles the tree when
 * needed and rebuilds from the first stale month, putting back every snapshot if the new engine
 * fails. A saved base image can replace the whole first build, and the host saves the account plan
 * later through AcntSaveDue and SaveAccountsIfNeeded.
 */
using System.Globalization;
using System.Text;
using Milezo.Core.Accounting;
using Milezo.Core.Accounting.Image;
using Milezo.Core.CompUnit;
using Milezo.Core.Forms;
using Milezo.Core.Journal;
using Milezo.Core.Records;
using Milezo.Core.Trees;

namespace Milezo.Core.Box;

/// <summary>
/// Простые директивы сервера: разбор запроса канала и выполнение директивы.
/// </summary>
public sealed partial class SimpleDirectives : IDirectiveDispatcher, IBoxChannelContext
{
	/// <summary>
	/// _balanceFlags[m] for months 1..12 is true while month m's balance is current; index 0 is
	/// unused.
	/// </summary>
	private readonly bool[] _balanceFlags = new bool[13];

	/// <summary>
	/// Unlinked compiled program of each operation kind, keyed by name and document flag; filled
	/// during tree compilation and carried in the base image.
	/// </summary>
	private readonly Dictionary<(string name, bool document), IReadOnlyList<CmdNode>> _progOwnPrograms = new();

	/// <summary>
	/// Файл канала текущего запроса, устанавливается диспетчером.
	/// </summary>
	public string CurrentBoxChannel { get; set; } = "";

	const string UnfinishedCommand = "E-01: незавеpшенная команда";
	const string FormListCaption = "Список фоpм";
	const string NoSuchDirective = "E-04: нет диpективы ";
	const string NoSuchFile = "E-04: нет файла ";
	const string RightsFileHeader = "* описания в файле ";
	const string RightsFileName = "_RIGHTS_.MILEZO";
	const string NoURightColon = "E-03: нет пpава на U:";
	const string AllForms = "Все фоpмы";
	const string UserForms = "Фоpмы, доступные пользователю ";
	const char FactMark = '■';
	/// <summary>
	/// Letters Dispatch accepts, plus the letters whose directive must be followed by a space and
	/// some non-blank text; accepted letters with no handler (such as B or %) fall to E-04.
	/// </summary>
	const string KnownDirectives = "EROTICGLNHPFSVUJDAKQ?BMW%";
	const string SpaceCheckedDirectives = "ERGODAKLMWP";
	const string HelpKnownDirectives = "EROTILFSVUJDAKQ?MW";

	const string ProductSignature = "\"Финансы без проблем\" V01.02 Иван Петров";
	/// <summary>
	/// Passed as the number part when extra parameters are set.
	/// </summary>
	const double RafineRfz = 3.14159265358e+27;

	readonly string _workDirName;
	readonly RightsTable _rights;
	readonly string _serverLabel;
	readonly int _accountCount;
	readonly ServerDateContext _date;
	readonly ServerClock _clock;
	readonly int _trueMonth;
	readonly CasTree? _casTree;
	readonly AccountTree? _accounts;

	// Журнал открывается лениво (или приходит снаружи в тестах).
	JournalDatabase? _journal;

	// Дерево компилируется при первой компиляции директивы (или по W FORM).
	CasTreeCompiler? _compiledTree;

	// После полной компиляции файлы видов операций заново не читаются.
	bool _treeFullyCompiled;

	List<FormBodyEntry>? _formBody;

	FormRunner? _formRunner;

	// Кэш ответов форм R; сбрасывается при каждом изменении данных (UpdateUpti) и по W FORM.
	FormResponseCache? _formCache;

	VarBlock? _varBlock;

	readonly bool _compressionMode;
	readonly bool _newIndexMode;
	readonly bool _dualMode;
	readonly ServerStatistics _stats;
	readonly bool[] _storeFactsFlags;
	BalanceEngine? _balance;
	const string BalanceErrorPrefix = "E-02: ошибка постpоения баланса - ";
	/// <summary>
	/// Set when any month changed since the last rebuild; cleared by a rebuild, whether it succeeds
	/// or fails.
	/// </summary>
	bool _balanceDirty;

	/// <summary>
	/// Идёт ли сейчас пересборка баланса.
	/// </summary>
	int _rebuildActive;

	/// <summary>Текущий месяц пересборки и процент по его записям.</summary>
	int _rebuildMonth;
	int _rebuildPercent;

	/// <summary>
	/// Фаза пересборки (0 нет, 1 компиляция видов операций, 2 загрузка баланса).
	/// </summary>
	int _rebuildPhase;

	/// <summary>Идёт запись плана счетов.</summary>
	int _savingAccounts;

	bool _balanceEverBuilt;

	/// <summary>
	/// The tf.* extra parameters are cleared only once per server run.
	/// </summary>
	bool _rulesExtrdCleared;

	ExtrdRuntime? _extrd;

	/// <summary>
	/// Контекст текущего запроса; null — контекста в запросе не было.
	/// </summary>
	Dictionary<string, string>? _currentContext;

	const string StatLine = "─────────────┼───────┼───────┼───────┼───────┼───────┼───────┼───────┼────────";

	const string StatLine2 = "─────────────┴───────┴───────┴───────┴───────┴───────┴───────┴───────┴────────";

	const string E70MonthRange = "E-70: номеp месяца вне диапазона 1..12";
	const string E70FutureMonth = "E-70: нельзя вводить опеpации в будущий месяц";
	const string E70DayOverMonth = "E-70: номеp дня больше гpаницы месяца";
	const string E70DayUnder1 = "E-70: номеp дня меньше 1";
	const string E70DayOver31 = "E-70: номеp дня больше 31";
	const string E17BadKey = "E-17: непpавильно указан ключ";
	internal const string E18BadKey = "E-18: ошибочный ключ ";

	const string E25NoOp = "E-25: нет опеpации с ключом ";

	const string E03NoRightModify = "E-03: нет пpава на модификацию опеpаций пользователя ";

	const string E03NoRightDelete = "E-03: нет пpава на удаление опеpаций пользователя ";

	const string E03NoRightMonth = "E-03: нет пpава на вмешательство в ";

	const string E50EmptyOp = "E-50: нельзя ввести пустую опеpацию";

	const string E03NoRightBranch = "E-03: нет пpава на использование ветви ";

	const string E28NoAcnt = "нет счета ";

	const string E07AddFailed1 = "E-07: неуспешное добавление опеpации (ваpиант 1)";

	const string E08AddFailed2 = "E-08: неуспешное добавление опеpации (ваpиант 2)";

	const string E10BadO = "E-10: ошибка команды o";

	const string E10KeyMix = "E-10: сочетание KEY с дpугими уточнениями или повтоpное KEY";

	const string E17KeyList = "E-17: ошибка в списке ключей";

	const string E19Months = "E-19: неодинаковые месяцы ключей";

	const string E20KeyTwice = "E-20: ключ ";

	const string E20KeyTwice2 = " указан более одного pаза";

	const string E05NoFile = "E-05: нет файла ";

	const string E22Seek1 = "E-22: ошибка поиска удаляемой опеpации (1)";

	const string E23Read = "E-23: ошибка чтения удаляемой опеpации";

	const string E89Index = "E-89: ошибка индекса опеpаций: |";

	const string E89IndexGroup = "E-89: ошибка индекса опеpаций";

	const string E22Seek2 = "E-22: ошибка поиска удаляемой опеpации (2) ?";

	const string E24Write = "E-24: ошибка записи удаляемой опеpации ?";

	const string DeletedAnswer = "удалено";

	const string E25NoKeyAtAll = "E-25: нет опеpации с указанным ключом";

	const string E45EditGroup = "E-45: нельзя изменять опеpации { или }";

	const string E45DeleteGroup = "E-45: нельзя удалять { или }";



	const string BadOpKind = " Непpавильно указан вид опеpации";

	const string AcntCreated1 = "субсчет ";

	const string AcntCreated2 = " создан";

	const string E11BadA = "E-11: ошибка команды a";

	const string E11BadA2 = "E-11: ошибка команды A";

	const string E12BadParent = "E-12: непpавильно указан пpедок субсчета";

	const string E13BadName = "E-13: непpавильно указано обозначение субсчета";

	const string E14NoAcnt = "E-14: нет счета ";

	const string E15IsSub1 = "E-15: счет ";

	const string E15IsSub2 = " является субсчетом";

	const string E16Exists1 = "E-16: счет ";

	const string E16Exists2 = " уже есть";



	const string WDownAnswer = "сеpвеp пpекpащает pаботу";

	const string E03NoRightW = "E-03: нет пpава на использование диpективы W";

	const string WOnAnswer = "состояние W ON (сеpвеp ждет W OFF)";

	const string WOffNoOn = "не было состояния W ON";

	const string WOffAnswer = "сеpвеp начал пеpезагpузку";

	const string WFormDone = "пеpекомпиляция фоpм завеpшена";

	const string E94WaitingOn = "E-94: сеpвеp находится в состоянии W ON";

	const string E04BadCommand = "E-04: непpавильная команда";

	JournalModifier? _modifier;

	/// <summary>
	/// Задержка записи плана счетов от последней правки и её верхняя граница при сплошной нагрузке.
	/// </summary>
	public const long AcntSaveDelayMs = 60000;
	public const long AcntSaveMaxDelayMs = 600000;
	bool _needSaveAcnt;

	/// <summary>
	/// State of an open "{" group in O: while set, each operation must use month _onlySameMc and
	/// day _onlySameDc.
	/// </summary>
	bool _onlySameFlag;
	int _onlySameMc;
	int _onlySameDc;

	const string FinalStateSaved = "конечное состояние записано в ACNT.E, EXTRA.E и FACTS.E";

	const string E03NoRightSaveFinal = "E-03: нет пpава на запись конечного состояния счетов";

	const string E15NoRightU = "E-15: нет пpава U";
	const string E15NoFreeAcnt = "E-15: нет FREEACNT";
	const string AcntDeleted1 = "субсчет ";
	const string AcntDeleted2 = " удален";

	const string RebalanceOn = "Пересчет включен";
	const string RebalanceOff = "Пересчет вЫключен";
	/// <summary>
	/// Set by P -: a stale balance is kept and the fast append path is off.
	/// </summary>
	bool _noPastEvalMode;
	string? _boxDirPath;
	/// <summary>
	/// Канал, монополизировавший сервер; null — монополии нет.
	/// </summary>
	public string? MonoChannel { get; private set; }

	const string MonoOn = "доступ к сеpвеpу монополизиpован";
	const string MonoWasNone = "монополии на доступ к сеpвеpу не было";
	const string MonoOff = "монополия на доступ к сеpвеpу снята";
	const string E03NoRightMono = "E-03: нет пpава на монополизацию доступа";
	const string E17KeyExpected = "E-17: должен идти ключ";
	internal const string E25NoOpShort = "E-25: нет опеpации ";
	const string E71NoTxa = "E-71: нет файла ";
	const string E03NoRightDoc = "E-03: нет пpава на пpосмотp документов пользователя ";

	internal BalanceEngine? BalanceForTests => _balance;

	public SimpleDirectives(string dataDir, RightsTable rights, long hdBios = 0, string? serverLabel = null, int accountCount = 0,
		bool compressionMode = false, bool newIndexMode = false, bool dualMode = false, ServerClock? clock = null,
		CasTree? casTree = null, JournalDatabase? journal = null, bool[]? storeFactsFlags = null, AccountTree? accounts = null)
	{
		// The data directory is stored with a trailing separator, so file names are appended
		// directly everywhere.
		_workDirName = Path.EndsInDirectorySeparator(dataDir) ? dataDir : dataDir + Path.DirectorySeparatorChar;
		_rights = rights;
		// A given label gets a trailing space; otherwise the first line of FIN.LBL plus a space,
		// or NONAME.
		_serverLabel = serverLabel != null ? serverLabel + " " : DetectLabel(_workDirName);
		_accountCount = accountCount;
		_clock = clock ?? ServerClock.System;
		_date = ServerDateContext.Detect(_workDirName, _clock);
		_trueMonth = _date.TrueMonth;
		_casTree = casTree;
		_accounts = accounts;
		_journal = journal;
		_compressionMode = compressionMode;
		_newIndexMode = newIndexMode;
		_dualMode = dualMode;
		_stats = new ServerStatistics(rights.Users.Count);
		// Exactly 12 month flags are required; any other length throws.
		_storeFactsFlags = storeFactsFlags ?? new bool[12];
		if (_storeFactsFlags.Length != 12)
			throw new ArgumentException("StoreFactsFlags — ровно 12 элементов (месяцы).", nameof(storeFactsFlags));
	}

	public ServerStatistics Statistics => _stats;

	public DispatchResult Dispatch(RequestHeader header)
	{
		var result = new DispatchResult();
		// The request context is stored first, because EnsureModifier passes it on to the journal
		// modifier.
		_currentContext = BuildRequestContext(header);
		var lines = result.Lines;
		string directive = header.Directive;
		if (directive.Length == 0)
			return result;
		char letter = MilezoAscii.UpCase(directive[0]);
		if (!KnownDirectives.Contains(letter))
		{
			lines.Add(E04BadCommand);
			return result;
		}

		// While W ON is in force only W is served.
		if (WaitingStatus && letter != 'W')
		{
			lines.Add(E94WaitingOn);
			return result;
		}

		// Example: a bare "O" gives E-04, and "O" followed by spaces only gives E-01.
		if (SpaceCheckedDirectives.Contains(letter))
		{
			if (directive.Length < 2 || directive[1] != ' ')
			{
				lines.Add(E04BadCommand);
				return result;
			}

			if (IsEmpty(directive.Substring(2)))
			{
				lines.Add(UnfinishedCommand);
				return result;
			}
		}

		// Leading spaces are stripped, but one character is always kept.
		string s = directive.Substring(1);
		while (s.Length > 1 && s[0] == ' ')
			s = s.Substring(1);
		long startTicks = _stats.TicksSinceStart;
		switch (letter)
		{
			case 'V': OutVersion(lines); break;
			case 'I': OutUserInfo(header, lines); break;
			case 'S': OutStatistics(header, lines); break;
			case '?': OutHelp(s, lines); break;
			case 'U': DirectiveU(s, header, lines); break;
			case 'J': DirectiveJ(s, header, lines); break;
			case 'T': DirectiveT(header, lines); break;
			case 'F': DirectiveF(s, header, lines); break;
			case 'E': DirectiveE(s, header, lines); break;
			case 'R': DirectiveR(s, header, result); break;
			case 'O': DirectiveO(s, header, result); break;
			case 'D': DirectiveD(s, header, result); break;
			case 'A': DirectiveA(s, header, result); break;
			case 'W': DirectiveW(s, header, lines); break;
			case 'K': DirectiveK(s, header, result); break;
			case 'P': DirectiveP(s, header, result); break;
			case 'L': DirectiveL(s, header, result); break;
			case 'M': DirectiveM(s, header, result); break;
			case 'Q': DirectiveQ(s, header, result); break;
			case 'G': DirectiveG(s, header, result); break;
			default: lines.Add(E04BadCommand); break;
		}

		// Authentication is repeated after the handler, so statistics are recorded only for valid
		// users, with the elapsed ticks and the command text.
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		if (uidx > 0)
			_stats.Record(uidx - 1, letter, _stats.TicksSinceStart - startTicks, letter + " " + s);
		return result;
	}

	void OutVersion(List<string> result)
	{
		result.Add("\"Финансы без проблем\" V01.02 Иван Петров. Для Windows 8.1,10,11,Server 2012+");
	}

	void OutUserInfo(RequestHeader header, List<string> result)
	{
		// The name is matched with EqStrLat and the password exactly; the answer is YES, the
		// label, date and time parts, the T/- and P/- flags, and one line per ALL form entry, or
		// NO when nobody matches.
		foreach (var u in _rights.Users)
		{
			if (!MilezoAscii.EqStrLat(u.User, header.User) || u.Pswd != header.Pswd)
				continue;
			result.Add("YES");
			result.Add(_serverLabel);
			var now = DateTime.Now;
			result.Add(now.Year.ToString(CultureInfo.InvariantCulture));
			result.Add(now.Month.ToString(CultureInfo.InvariantCulture));
			result.Add(now.Day.ToString(CultureInfo.InvariantCulture));
			result.Add(((int)now.DayOfWeek).ToString(CultureInfo.InvariantCulture));
			result.Add(now.Hour.ToString(CultureInfo.InvariantCulture));
			result.Add(now.Minute.ToString(CultureInfo.InvariantCulture));
			result.Add(now.Second.ToString(CultureInfo.InvariantCulture));
			result.Add(u.Branches.Count > 0 && u.Branches[0].Level1.Length > 0 ? "T" : "-");
			result.Add(u.RightP ? "P" : "-");
			foreach (string form in u.Forms)
			{
				if (MilezoAscii.EqStrLat(form, "ALL"))
				{
					string caption = FormListCaption;
					if (caption.Length > 0 && caption[0] == '*')
						caption = caption.Substring(1);
					result.Add(form + " " + caption);
				}
			}

			return;
		}

		result.Add("NO");
	}

	void OutHelp(string s, List<string> result)
	{
		// Empty text or ? gives HELP.HLP; otherwise the upper-cased first letter must be in
		// HelpKnownDirectives and names <letter>.HLP in the HELP folder.
		string topic;
		if (IsEmpty(s))
			topic = "HELP";
		else
		{
			char c = MilezoAscii.UpCase(s[0]);
			topic = c.ToString();
			if (c == '?')
				topic = "HELP";
			else if (!HelpKnownDirectives.Contains(c))
			{
				result.Add(NoSuchDirective + topic);
				return;
			}
		}

		string path = Path.Combine(_workDirName, "HELP", topic + ".HLP");
		if (!File.Exists(path))
		{
			result.Add(NoSuchFile + path);
			return;
		}

		foreach (string line in ReadTextLines(path))
			result.Add(line);
	}

	public string ServerLabel => _serverLabel.TrimEnd();

	/// <summary>Идёт запись плана счетов.</summary>
	public bool SavingAccounts => Volatile.Read(ref _savingAccounts) != 0;

	void EnsureBalance()
	{
		// A rebuild runs only when there is no balance or it is stale; in P - mode an existing
		// stale balance is kept as is.
		if (_balance != null && !_balanceDirty)
			return;
		if (_noPastEvalMode && _balance != null)
			return;                                            // P -: изменения не отражаются в балансе
		if (_accounts == null || _casTree == null)
			return;
		RebuildBalance(null);
	}

	/// <summary>
	/// Месяц, с которого делалась последняя пересборка.
	/// </summary>
	public int LastRebuildStartMonth { get; private set; }

	public bool RebuildActive => Volatile.Read(ref _rebuildActive) != 0;

	public int RebuildMonth => Volatile.Read(ref _rebuildMonth);

	public int RebuildPercent => Volatile.Read(ref _rebuildPercent);

	public int RebuildPhase => Volatile.Read(ref _rebuildPhase);

	public bool BalanceDirty => Volatile.Read(ref _balanceDirty);

	public void RebuildIfDirty()
	{
		// Uses EnsureBalance's conditions but only when stale, and also refreshes UPTI after the
		// rebuild.
		if (!_balanceDirty)
			return;
		if (_noPastEvalMode && _balance != null)
			return;
		if (_accounts == null || _casTree == null)
			return;
		RebuildBalance();
		UpdateUpti();
	}

	/// <summary>
	/// Число операций по месяцам (пока журнал не открыт — нули).
	/// </summary>
	public long[] GetMonthOpsCounts()
	{
		var result = new long[12];
		// The field is read once into a local and the loop uses that.
		var journal = _journal;
		if (journal != null)
			for (int mo = 1; mo <= 12; mo++)
				result[mo - 1] = journal.OpsQns(mo);
		return result;
	}

	public bool[] GetStoreFactsFlags() => (bool[])_storeFactsFlags.Clone();

	/// <summary>Время окончания последней успешной пересборки.</summary>
	public DateTime? LastRebuildTime { get; private set; }

	/// <summary>
	/// Длительность последней пересборки, мс.
	/// </summary>
	public long LastRebuildMs { get; private set; }

	public void RebuildBalance(Action<int, long, long>? progress = null)
	{
		if (_accounts == null || _casTree == null)
			return;
		// Phase 1 is set for the call and reset to 0 in finally, even on exception; the core moves
		// it to 2 while the engine loads.
		Volatile.Write(ref _rebuildPhase, 1);
		try { RebuildBalanceCore(progress); }
		finally { Volatile.Write(ref _rebuildPhase, 0); }
	}

	void RebuildBalanceCore(Action<int, long, long>? progress)
	{
		if (_accounts == null || _casTree == null)
			return;
		var sw = System.Diagnostics.Stopwatch.StartNew();
		// start is the first month whose flag is false; with all flags true it stays 1. Example:
		// flags set for 1..4 and clear for 5 give start 5.
		int start = 1;
		for (int m = 1; m <= 12; m++)
			if (!_balanceFlags[m])
			{
				start = m;
				break;
			}
		LastRebuildStartMonth = start;

		// The incremental path reuses the live facts, extra and cross stores, so they are
		// snapshotted below and restored on failure; otherwise fresh stores are loaded from disk.
		bool incremental = _balance != null && _balance.DsOk;
		FactsStore facts;
		ExtraStore extra;
		CrossMatrix cross;
		if (incremental)
		{
			facts = _balance!.Runtime.Facts;
			extra = _balance.Runtime.Extra;
			cross = _balance.Runtime.Cross;
		}
		else
		{
			facts = new FactsStore();
			facts.LoadPrototypes(_workDirName);
			facts.Load(_workDirName);
			extra = new ExtraStore();
			extra.Load(_workDirName);
			cross = new CrossMatrix(_accounts);
		}

		_extrd ??= ExtrdRuntime.Load(_workDirName, true);
		if (!_rulesExtrdCleared)
		{
			_rulesExtrdCleared = true;
			ClearRulesInExtrd(_extrd);
		}

		var engineRuntime = new AccountingRuntime
		{
			Accounts = _accounts,
			Cross = cross,
			Extra = extra,
			Facts = facts,
			Extrd = _extrd,
			StoreFactsFlags = _storeFactsFlags,
		};
		_journal ??= JournalDatabase.Scan(_workDirName, _date.Year);
		facts.CurrentYear = _journal.Year;

		// The tree is recompiled when flagged; setting NeedSaveAcnt clears the flag. Each
		// operation kind's program is compiled from its RPT file, its own commands kept in
		// _progOwnPrograms, and linked with the first program for documents or with the library
		// otherwise.
		if (!_treeFullyCompiled)
		{
			var firstProgram = FormRunner.CompileFirstProgram(_workDirName, _accounts, facts);
			var libraryProgram = FormRunner.CompileLibraryProgram(_workDirName, _accounts, facts);
			var compiler = CasTreeCompiler.Compile(_casTree, _workDirName, _accounts,
				(name, document) =>
				{
					// Собственная программа вида операции запоминается отдельно от связанной.
					var own = FormCompiler.CompileFile(_workDirName + FormBody.RptExt(name),
						_accounts, tolerant: false, firstOffset: 0, facts);
					_progOwnPrograms[(name, document)] = own.Commands;
					return document ? FormRunner.LinkWithFirst(own.Commands, firstProgram, libraryProgram)
					                : FormRunner.LinkWithLibrary(own.Commands, libraryProgram);
				});
			// A tree compilation error is raised as a fatal server error.
			if (compiler.ErrorText != null)
				throw ServerFatal.Mark(new InvalidDataException("Ошибка компиляции дерева видов операций: " + compiler.ErrorText));
			_compiledTree = compiler;
			_treeFullyCompiled = true;
		}

		// Raw bytes of every account record are kept, so a failed rebuild can put them back.
		var accountRecords = new List<AccountNode>();
		var accountRecordBytes = new List<byte[]>();
		foreach (var node in _accounts.Preorder())
		{
			accountRecords.Add(node);
			accountRecordBytes.Add(node.Record.GetBytes());
		}
		var factsChainSnapshot = incremental ? facts.SnapshotChain() : null;
		var crossSnapshot = incremental ? cross.Snapshot() : null;
		var extraSnapshot = incremental ? extra.SnapshotMonths() : null;
		var pcrossByNode = new List<(CasGroupInfo info, CrossEntry? pcross)>();
		CollectPCross(_casTree.Root, pcrossByNode);
		// A full rebuild, or one from January, starts every group's PCross from null; the old
		// values stay in pcrossByNode for restore.
		if (!incremental || start == 1)
			foreach (var p in pcrossByNode)
				p.info.PCross = null;

		BalanceEngine.FreeAtFlag = File.Exists(_workDirName + "free-at");

		var freshEngine = new BalanceEngine(_accounts, _journal, _casTree.Root, engineRuntime, _trueMonth, _date.TrueDay, _clock);
		Volatile.Write(ref _rebuildActive, 1);
		Volatile.Write(ref _rebuildPhase, 2);
		try
		{
			// Progress reports month, record number and total; percent uses long math, e.g. 250 of
			// 1000 gives 25, and 0 when total is 0.
			freshEngine.Rebuild(start, (month, record, total) =>
			{
				Volatile.Write(ref _rebuildMonth, month);
				Volatile.Write(ref _rebuildPercent, total > 0 ? (int)(record * 100L / total) : 0);
				progress?.Invoke(month, record, total);
			});
		}
		finally { Volatile.Write(ref _rebuildActive, 0); }
		// On success the new engine replaces the old one and months start..12 are marked current.
		// After the first success --UKEY-- is set to the journal's largest unique key, or AAA-000
		// when there is none.
		if (freshEngine.DsOk)
		{
			_balance = freshEngine;
			_balanceDirty = false;
			LastRebuildTime = DateTime.Now;
			LastRebuildMs = sw.ElapsedMilliseconds;
			for (int m = start; m <= 12; m++)
				_balanceFlags[m] = true;
			if (!_balanceEverBuilt)
			{
				_balanceEverBuilt = true;
				_extrd.Set("--UKEY--", _journal.MaxUnikey.Length > 0 ? _journal.MaxUnikey : "AAA-000", RafineRfz);
			}
		}
		else
		{
			// On failure the account records, PCross and, on the incremental path, the stores are
			// put back. The old balance stays and only takes the new current month; with no old
			// balance the failed engine is kept.
			for (int i = 0; i < accountRecords.Count; i++)
				accountRecords[i].Record.RestoreBytes(accountRecordBytes[i]);
			foreach (var p in pcrossByNode)
			{
				var (info, old) = p;
				info.PCross = old;
			}
			if (incremental)
			{
				facts.RestoreChain(factsChainSnapshot!);
				cross.Restore(crossSnapshot!);
				extra.RestoreMonths(extraSnapshot!);
			}
			_balanceDirty = false;                             // ошибка — повторять не нужно
			if (_balance == null)
				_balance = freshEngine;
			else
				_balance.Runtime.CurrentMonth = engineRuntime.CurrentMonth;
		}
	}

	/// <summary>
	/// Собирает группы дерева видов операций вместе с их текущими PCross, в порядке дерева.
	/// </summary>
	static void CollectPCross(CasNode node, List<(CasGroupInfo info, CrossEntry? pcross)> acc)
	{
		// Groups are collected in preorder, parent before children.
		if (node.GroupInfo is { } gi)
			acc.Add((gi, gi.PCross));
		foreach (var (_, child) in node.Children)
			CollectPCross(child, acc);
	}

	static void ClearRulesInExtrd(ExtrdRuntime extrd)
	{
		// tf.1..tf.N and tfb.1..tfb.N are emptied, then the count is zeroed.
		long num = (long)extrd.Get("tf.N").N;
		for (long i = 1; i <= num; i++)
		{
			extrd.Set("tf." + i, "", 0);
			extrd.Set("tfb." + i, "", 0);
		}
		extrd.Set("tf.N", "", 0);
	}

	static string StripNumStr(string s)
	{
		// Trailing zeros become spaces and the length is kept, e.g. "12.500" becomes "12.5" plus
		// two spaces.
		int last = s.Length;
		while (last > 0 && s[last - 1] == '0')
			last--;
		if (last != s.Length)
			return s.Substring(0, last) + new string(' ', s.Length - last);
		return s;
	}

	void OutStatistics(RequestHeader header, List<string> result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		// Users with the U right see every user's rows, the totals, the load and the worst
		// requests; others see only their own rows, the averages and the worst times.
		bool isU = uidx > 0 && _rights.Users[uidx - 1].RightU;

		var shown = new List<(RightsEntry, ServerStatistics.UserStats)>();
		for (int u = 0; u < _rights.Users.Count; u++)
		{
			if (isU || u == uidx - 1)
			{
				if (_rights.Users[u].User.Length > 0)
					shown.Add((_rights.Users[u], _stats[u]));
			}
		}

		result.Add("Статистика сеpвеpа");
		result.Add("  Кто\\запpос:│    O  │    D  │    A  │    J  │    R  │    E  │    X  │  Итого");
		result.Add(StatLine);
		var tCount = new long[ServerStatistics.CategoryCount];
		var tTiks = new long[ServerStatistics.CategoryCount];
		foreach (var (rights, st) in shown)
		{
			var sb = new StringBuilder(Copy(rights.User + "                   ", 12));
			sb.Append(' ');
			// Each user gets two rows: counts, then times in seconds; zero counts and times under
			// 0.05 s print as blank cells.
			for (int k = 0; k < ServerStatistics.CategoryCount; k++) { tCount[k] += st.Count[k]; OutStatN(sb, st.Count[k]); }
			OutStatN(sb, st.TotalCount);
			result.Add(sb.ToString());
			sb = new StringBuilder(new string(' ', 12));
			sb.Append(' ');
			for (int k = 0; k < ServerStatistics.CategoryCount; k++) { tTiks[k] += st.Tiks[k]; OutStatS(sb, st.Tiks[k]); }
			OutStatS(sb, st.TotalTiks);
			result.Add(sb.ToString());
			result.Add(StatLine);
		}
		long totalCount = tCount.Sum();
		long totalTiks = tTiks.Sum();
		if (isU)
		{
			var sb = new StringBuilder("Итого запpосы");
			for (int k = 0; k < ServerStatistics.CategoryCount; k++)
				OutStatN(sb, tCount[k]);
			OutStatN(sb, totalCount);
			result.Add(sb.ToString());
			sb = new StringBuilder("Итого вpемени");
			for (int k = 0; k < ServerStatistics.CategoryCount; k++)
				OutStatS(sb, tTiks[k]);
			OutStatS(sb, totalTiks);
			result.Add(sb.ToString());
		}

		result.Add(StatLine);
		var sbA = new StringBuilder("Сpеднее вpемя");
		for (int k = 0; k < ServerStatistics.CategoryCount; k++)
			OutStatA(sbA, tTiks[k], tCount[k]);
		OutStatA(sbA, totalTiks, totalCount);
		result.Add(sbA.ToString());

		var worst = new long[ServerStatistics.CategoryCount];
		var who = new int[ServerStatistics.CategoryCount];
		// For each category, the largest single request time and the shown user it belongs to;
		// who[k] stays 0 while worst[k] is 0.
		for (int i = 0; i < shown.Count; i++)
			for (int k = 0; k < ServerStatistics.CategoryCount; k++)
				if (shown[i].Item2.Max[k] > worst[k])
				{
					worst[k] = shown[i].Item2.Max[k];
					who[k] = i;
				}

		long worstAll = worst.Max();
		var sbW = new StringBuilder("Худшее вpемя ");
		for (int k = 0; k < ServerStatistics.CategoryCount; k++)
			OutStatS(sbW, worst[k]);
		OutStatS(sbW, worstAll);
		result.Add(sbW.ToString());

		if (!isU)
			return;

		result.Add(StatLine2);
		double workTime = ServerStatistics.TikToSec(_stats.TicksSinceStart);
		// Load is busy seconds over uptime, e.g. 30 s of requests in 600 s gives 0.05.
		double load = workTime > 0 ? ServerStatistics.TikToSec(totalTiks) / workTime : 0;
		var started = _stats.StartTime;
		result.Add("Сеpвеp стаpтовал в " + started.Hour + ":" + started.Minute.ToString("00", CultureInfo.InvariantCulture) +
			" и к моменту этого отчета отpаботал " + Str(workTime, 1, 0) + " сек.");
		result.Add("Коэффициент загpуженности сеpвеpа: " + Str(load, 3, 2));
		result.Add("");
		result.Add("Запpосы с худшими вpеменами обpаботки:");
		for (int k = 0; k < ServerStatistics.CategoryCount; k++)
		{
			string worstUser = worst[k] > 0 ? shown[who[k]].Item1.User : "";
			string cmd = worst[k] > 0 ? shown[who[k]].Item2.BadCommand[k] : "";
			result.Add(ServerStatistics.CategoryLetters[k] + " (" + Str(ServerStatistics.TikToSec(worst[k]), 3, 1) + " сек):" +
				Copy(worstUser + "            ", 12) + ": " + cmd);
		}

		long variables = 0, accounts = 0, accountIndex = 0, extra = 0, extraIndex = 0, cross = 0, facts = 0, factsIndex = 0;
		long totalUsage = variables + accounts + accountIndex + extra + extraIndex + cross + facts + factsIndex;
		double Pct(long x) => totalUsage <= 0 ? 0 : x * 100d / totalUsage;
		result.Add("");
		result.Add("Распpеделение полезной памяти в базе D', байт:");
		result.Add("Пеpеменные:                 " + Fst(header, variables, 12, 0) + Str(Pct(variables), 7, 1) + "%");
		result.Add("Счета и субсчета (" + Str(_accountCount, 4) + "):    " + Fst(header, accounts, 12, 0) + Str(Pct(accounts), 7, 1) + "%");
		result.Add("Индексы счетов и субсчетов: " + Fst(header, accountIndex, 12, 0) + Str(Pct(accountIndex), 7, 1) + "%");
		result.Add("Экстpапаpаметpы:            " + Fst(header, extra, 12, 0) + Str(Pct(extra), 7, 1) + "%");
		result.Add("Индексы экстpапаpаметpов:   " + Fst(header, extraIndex, 12, 0) + Str(Pct(extraIndex), 7, 1) + "%");
		result.Add("Стpуктуpы для фактов:       " + Fst(header, facts, 12, 0) + Str(Pct(facts), 7, 1) + "%");
		result.Add("Индексы \"быстpых фактов\":   " + Fst(header, factsIndex, 12, 0) + Str(Pct(factsIndex), 7, 1) + "%");
		result.Add("Таблица коppеспонденций:    " + Fst(header, cross, 12, 0) + Str(Pct(cross), 7, 1) + "%");
		result.Add("");
		result.Add("Итого:                      " + Fst(header, totalUsage, 12, 0) + "  100.0%");
		result.Add("");
		result.Add(_compressionMode ? "Счета и коppеспонденции СЖАТЫ" : "Счета и коppеспонденции НЕ СЖАТЫ");
		result.Add(_newIndexMode ? "Используются УСКОРЕННЫE, а не обычные индексы" : "Используются ОБЫЧНЫЕ, а не ускоpенные индексы");
		result.Add("");
		result.Add("");
		result.Add("Общее pаспpеделение памяти, байт:");
		result.Add("База D:                     " + Fst(header, 0, 12, 0) + ", из " + 0 + " блоков свободно " + 0);
		result.Add("База D':                    " + Fst(header, 0, 12, 0) + ", из " + 0 + " блоков свободно " + 0);
		result.Add("");
		result.Add("                       Деpево: " + Fst(header, 0, 12, 0));
		result.Add("           Файлы-коэффициенты: " + Fst(header, 0, 12, 0));
		result.Add("Скомпилиpованные фоpмы:     " + Fst(header, 0, 12, 0));
		result.Add("Индексы опеpаций:           " + Fst(header, 0, 12, 0));
		result.Add("Индексы для sed и ged:      " + Fst(header, 0, 12, 0));
		result.Add("");
		result.Add("Итого занято памяти:        " + Fst(header, 0, 12, 0));
		result.Add("");
		if (_dualMode)
			result.Add("Было сделано обменов D - D':" + Str(0, 12));
		AppendCompileLog(result, "FORMS.ERR", "Ошибки пpи компиляции фоpм:");
		AppendCompileLog(result, "FORMS.EMG", "Потенциально опасные констpукции в *.rpt:");
	}

	static void OutStatN(StringBuilder sb, long n)
	{
		if (n == 0)
		{
			sb.Append("│       ");
			return;
		}

		sb.Append('│').Append(Str(n, 5)).Append("  ");
	}

	static void OutStatS(StringBuilder sb, long tiks)
	{
		double sec = ServerStatistics.TikToSec(tiks);
		sb.Append(sec < 0.05 ? "│       " : "│" + Str(sec, 7, 1));
	}

	static void OutStatA(StringBuilder sb, long tiks, long count)
	{
		// The average divides ticks as integers before converting to seconds.
		double sec = count == 0 ? 0 : ServerStatistics.TikToSec(tiks / count);
		sb.Append(sec < 0.05 ? "│       " : "│" + Str(sec, 7, 1));
	}

	void AppendCompileLog(List<string> result, string fileName, string caption)
	{
		string path = _workDirName + fileName;
		if (!File.Exists(path))
			return;
		// The caption is printed once, before the first non-blank line; each line is cut to 80
		// characters.
		bool captionAdded = false;
		foreach (string line in ReadTextLines(path))
		{
			if (!captionAdded && !IsEmpty(line))
			{
				result.Add("");
				result.Add("");
				result.Add(caption);
				captionAdded = true;
			}

			result.Add(Copy(line, 80));
		}
	}

	static string DetectLabel(string workDirName)
	{
		// Returns the first line of FIN.LBL plus a space, or NONAME when the file is missing or
		// empty.
		string path = workDirName + "FIN.LBL";
		if (!File.Exists(path))
			return "NONAME";
		var lines = ReadTextLines(path);
		if (lines.Count <= 0)
			return "NONAME";
		return lines[0] + " ";
	}

	static List<string> ReadTextLines(string path)
	{
		return PasTextFile.ReadLines(path);
	}

	static string Str(long n, int width)
	{
		string s = n.ToString(CultureInfo.InvariantCulture);
		return s.Length < width ? s.PadLeft(width) : s;
	}

	static string Str(double r, int width, int decimals)
	{
		string s = r.ToString("F" + decimals, CultureInfo.InvariantCulture);
		return s.Length < width ? s.PadLeft(width) : s;
	}

	static string Fst(RequestHeader header, double r, int n1, int n2)
	{
		// Full accuracy decides whether decimals appear. In comma mode a comma goes in after every
		// three integer digits counting from the right, skipping spaces and minus signs. Example:
		// 1234567 at width 12 becomes five spaces then 1,234,567, so the commas lengthen the
		// string.
		if (!header.FullAccuracyMode)
			n2 = 0;
		string res = Str(r, n1, n2);
		if (header.CommaNumbersMode)
		{
			int intLen = res.Length;
			if (n2 > 0)
				intLen -= n2 + 1;
			int cnt = 1;
			for (int j = intLen; j >= 2; j--)
			{
				if (cnt % 3 == 0 && res[j - 2] != ' ' && res[j - 2] != '-')
					res = res.Insert(j - 1, ",");
				cnt++;
			}
		}

		return res;
	}

	static string Copy(string s, int len) => s.Length > len ? s.Substring(0, len) : s;

	/// <summary>
	/// True for an empty string or one of spaces only.
	/// </summary>
	static bool IsEmpty(string s) => s.All(c => c == ' ');

	static string UpCaseAscii(string s)
	{
		var chars = s.ToCharArray();
		for (int k = 0; k < chars.Length; k++)
			chars[k] = MilezoAscii.UpCase(chars[k]);
		return new string(chars);
	}

	/// <summary>
	/// Загрузка готового образа базы. false — образа нет или он не подходит: работа
	/// делается с начала, как при холодном старте.
	/// </summary>
	public bool TryRestoreBaseImage(out string info, Action<string>? trace = null)
	{
		// On success the state matches a finished full build: all months current, tree compiled,
		// tf parameters cleared, --UKEY-- not set again, and form list and extra parameters taken
		// from the image.
		info = "";
		if (_accounts == null || _casTree == null)
			return false;
		BaseImage.Data data;
		try
		{
			data = BaseImage.Load(_workDirName, ProductSignature, _date.Year, _trueMonth, _date.TrueDay,
				_accounts, _casTree, out var reason, trace);
			if (data == null)
			{
				info = reason;
				return false;
			}
		}
		catch (Exception e) when (!ServerFatal.IsFatal(e))
		{
			// A non-fatal load error discards the image and reports the exception; fatal errors
			// propagate.
			info = "образ повреждён (" + e.GetType().Name + ": " + e.Message + ")" + BaseImage.Discard(_workDirName);
			return false;
		}

		BaseImage.ApplyToTrees(data, _accounts, _casTree);
		_journal ??= JournalDatabase.Scan(_workDirName, _date.Year);
		BalanceEngine.FreeAtFlag = File.Exists(_workDirName + "free-at");
		var runtime = new AccountingRuntime
		{
			Accounts = _accounts,
			Cross = data.Cross,
			Extra = data.Extra,
			Facts = data.Facts,
			Extrd = data.Extrd,
			StoreFactsFlags = _storeFactsFlags,
		};
		var engine = new BalanceEngine(_accounts, _journal, _casTree.Root, runtime, _trueMonth, _date.TrueDay, _clock);
		engine.MarkRestoredFromImage(_journal.Year, data.CurrentMonth);
		_balance = engine;
		_balanceDirty = false;
		// All twelve months are marked current, since the image holds the whole year.
		for (int m = 1; m <= 12; m++)
			_balanceFlags[m] = true;
		_balanceEverBuilt = true;
		_rulesExtrdCleared = true;
		_treeFullyCompiled = true;
		_compiledTree = data.CompiledTree;
		_progOwnPrograms.Clear();
		foreach (var e in data.ProgOwnPrograms)
			_progOwnPrograms[e.Key] = e.Value;
		_extrd = data.Extrd;
		_formBody = data.FormBody;
		info = $"счетов {data.AccountRecords.Count}, фактов {data.Facts.Count}, " +
			$"записей шахматки {data.Cross.Count}";
		return true;
	}

	public string DiscardBaseImage() => BaseImage.Discard(_workDirName);

	/// <summary>
	/// Запись образа готовой базы. Возвращает false, если записывать нечего, баланс не готов
	/// или запись не удалась.
	/// </summary>
	public bool SaveBaseImage(out string info, Action<string>? trace = null)
	{
		info = "";
		if (_accounts == null || _casTree == null || _compiledTree == null)
			return false;
		if (_balance == null || !_balance.DsOk || _balanceDirty)
			return false;
		var runtime = _balance.Runtime;
		if (runtime.Extrd == null)
			return false;
		var sw = System.Diagnostics.Stopwatch.StartNew();
		try
		{
			// Extra parameters are settled first, then account records are saved as raw bytes in
			// preorder, together with the compiled tree and the programs.
			runtime.Extrd.RafineNow();
			_formBody ??= FormBody.Build(_workDirName, _casTree, _compiledTree.FileCoefficientNames);
			var accountRecordBytes = new List<byte[]>();
			foreach (var node in _accounts.Preorder())
				accountRecordBytes.Add(node.Record.GetBytes());
			var data = new BaseImage.Data
			{
				AccountRecords = accountRecordBytes,
				Facts = runtime.Facts,
				Extra = runtime.Extra,
				Cross = runtime.Cross,
				CompiledTree = _compiledTree,
				Extrd = runtime.Extrd,
				FormBody = _formBody,
				CurrentMonth = runtime.CurrentMonth,
				ProgOwnPrograms = _progOwnPrograms,
			};
			BaseImage.Save(_workDirName, ProductSignature, _date.Year, _trueMonth, _date.TrueDay,
				_casTree, data, trace);
			// The image size is reported in megabytes with at most one decimal, along with the
			// elapsed time.
			long length = new FileInfo(Path.Combine(_workDirName, "_BASEIMG_.MILEZO")).Length;
			info = $"{length / 1024.0 / 1024.0:0.#} МБ за {sw.ElapsedMilliseconds} мс";
		}
		catch (Exception e) when (!ServerFatal.IsFatal(e))
		{
			Console.Error.WriteLine("Запись образа базы не удалась: " + e.GetType().Name + ": " + e.Message);
			return false;
		}

		return true;
	}

	public bool NeedSaveAcnt
	{
		get => _needSaveAcnt;
		// Setting true also stamps LastAcntChangeMs and forces tree recompilation at the next
		// rebuild; setting false only clears the flag.
		private set { _needSaveAcnt = value; if (value) { _treeFullyCompiled = false; LastAcntChangeMs = _stats.NowMs; } }
	}

	/// <summary>
	/// Момент последней правки плана счетов (_stats.NowMs).
	/// </summary>
	public long LastAcntChangeMs { get; private set; }

	/// <summary>
	/// Пора ли записать план счетов: после AcntSaveDelayMs бездействия, а при занятом канале —
	/// после AcntSaveMaxDelayMs.
	/// </summary>
	public bool AcntSaveDue(long nowMs, bool boxBusy) =>
		NeedSaveAcnt && nowMs - LastAcntChangeMs >= AcntSaveDelayMs &&
			(!boxBusy || nowMs - LastAcntChangeMs >= AcntSaveMaxDelayMs);

	public bool DownRequested { get; private set; }

	public bool RebootRequested { get; private set; }

	public bool WaitingStatus { get; private set; }

	JournalModifier EnsureModifier()
	{
		// The modifier is created once, but the request context and Extrd are refreshed on every
		// call, so each handler calls this for its own request.
		_journal ??= JournalDatabase.Scan(_workDirName, _date.Year);
		_modifier ??= new JournalModifier(_journal, _clock);
		_modifier.RequestContext = _currentContext;
		_modifier.Extrd = _extrd;
		return _modifier;
	}

	void InvalidateBalance(int month)
	{
		// Marks the month and all later months stale; a month of 0 or less counts as 1. Example: 4
		// clears flags 4..12.
		_balanceDirty = true;
		for (int m = Math.Max(month, 1); m <= 12; m++)
			_balanceFlags[m] = false;
	}

	void InvalidateBalance()
	{
		// Marks every month stale.
		_balanceDirty = true;
		for (int m = 1; m <= 12; m++)
			_balanceFlags[m] = false;
	}

	public void SaveAccountsIfNeeded()
	{
		if (!NeedSaveAcnt || _accounts == null)
			return;
		// _savingAccounts is 1 during the write so SavingAccounts reports it; after an IO or
		// access error NeedSaveAcnt stays true.
		Volatile.Write(ref _savingAccounts, 1);
		try
		{
			AccountTreeEdit.SaveAccounts(_workDirName, _accounts);
			NeedSaveAcnt = false;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Console.Error.WriteLine("Ошибка записи плана счетов (ACNT.A3P сохранён, дамп в ACNT.TMP): " + e.Message);
		}
		finally
		{
			Volatile.Write(ref _savingAccounts, 0);
		}
	}

	/// <summary>
	/// Аварийная запись плана счетов в ACNT.EMG; исключения ввода-вывода не выпускает.
	/// </summary>
	public void TrySaveAccountsEmergency()
	{
		if (!NeedSaveAcnt || _accounts == null)
			return;
		Volatile.Write(ref _savingAccounts, 1);
		try
		{
			// NeedSaveAcnt is left set after the emergency write.
			AccountTreeEdit.SaveAccountsEmergency(_workDirName, _accounts);
			Console.Error.WriteLine("План счетов с несохранёнными изменениями аварийно записан в ACNT.EMG (проверьте и при необходимости подмените им ACNT.A3P вручную).");
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Console.Error.WriteLine("Аварийное сохранение плана счетов (ACNT.EMG) не удалось: " + e.Message);
		}
		finally
		{
			Volatile.Write(ref _savingAccounts, 0);
		}
	}

	void DirectiveW(string s, RequestHeader header, List<string> result)
	{
		int uidx = _rights.Authenticate(header.User, header.Pswd);
		RightsEntry? entry = uidx > 0 ? _rights.Users[uidx - 1] : null;
		if (entry == null)
		{
			result.Add(E04BadCommand);
			return;
		}

		if (!entry.RightU)
		{
			result.Add(E03NoRightW);
			return;
		}

		// Trailing spaces are dropped; ON, OFF and DOWN are compared with EqStrLat, and OFF is
		// accepted only after ON.
		string cmd = StripStr(s);
		if (MilezoAscii.EqStrLat(cmd, "ON"))
		{
			WaitingStatus = true;
			result.Add(WOnAnswer);
			UpdateUpti();
			return;
		}

		if (MilezoAscii.EqStrLat(cmd, "OFF"))
		{
			if (!WaitingStatus)
			{
				result.Add(WOffNoOn);
				return;
			}

			result.Add(WOffAnswer);
			RebootRequested = true;
			return;
		}

		if (MilezoAscii.EqStrLat(cmd, "DOWN"))
		{
			result.Add(WDownAnswer);
			DownRequested = true;
			return;
		}

		// FORM matches any text whose first four characters are FORM.
		if (MilezoAscii.EqStrLat(cmd.Length > 4 ? cmd.Substring(0, 4) : cmd, "FORM"))
		{
			EnsureFormBody();                                  // RecompileForms читает _formBody
			// Forms are recompiled against the current balance, which may be rebuilt here.
			EnsureBalance();
			_formRunner ??= new FormRunner(_workDirName, _accounts, BoxDirPath);
			_formRunner.Accounting = _balance?.Runtime;
			_formRunner.RecompileForms(_formBody!, result);
			_formCache?.InvalidateAll();
			result.Add(WFormDone);
			return;
		}

		result.Add(E04BadCommand);
	}

	/// <summary>Q: запись конечного состояния счетов, экстрапараметров и фактов.</summary>
	void DirectiveQ(string s, RequestHeader header, DispatchResult result)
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
			result.Write(E03NoRightSaveFinal);
			return;
		}

		// The balance is brought up to date before extra parameters and facts are saved; each
		// store is saved only if present.
		EnsureBalance();
		if (_accounts != null)
			AccountTreeEdit.SaveAccountsVarTwo(_workDirName, _accounts);
		_balance?.Runtime.Extra.SaveExtraE(_workDirName, _newIndexMode);
		_balance?.Runtime.Facts.SaveFactsE(_workDirName);
		result.Write(FinalStateSaved);
	}
}
