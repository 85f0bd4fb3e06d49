using System.Globalization;

namespace Milezo.Core.Box;

/// <summary>
/// Автоматические команды по таймеру (только при полной лицензии). Команда — файл <c>*.TMR</c> в каталоге
/// базы: первая строка — период в минутах, остальные — запрос, как в <c>*.IN</c>. По истечении периода сервер
/// кладёт запрос в <c>&lt;имя&gt;.IN</c> каталога обмена, и ответ приходит в <c>&lt;имя&gt;.ANS</c> обычным путём.
/// </summary>
public sealed partial class SimpleDirectives
{
	readonly List<(string InPath, long PeriodMs, byte[] Request)> _timerCommands = new();
	readonly List<long> _timerDueMs = new();

	/// <summary>Чтение автоматических команд для каталога обмена; отсчёт периода каждой идёт с этого момента.</summary>
	public void StartAutomaticTimerCommands(string boxDir)
	{
		try
		{
			foreach (string file in Directory.GetFiles(_workDirName, "*.TMR", FileMasks.AnyCase))
			{
				byte[] bytes = File.ReadAllBytes(file);
				int eol = Array.IndexOf(bytes, (byte)10);
				if (eol < 0 || !double.TryParse(MilezoEncoding.Cp866.GetString(bytes, 0, eol).Trim(), NumberStyles.Float,
						CultureInfo.InvariantCulture, out double minutes) || minutes <= 0)
					continue;
				_timerCommands.Add((Path.Combine(boxDir, Path.GetFileNameWithoutExtension(file) + ".IN"), (long)(minutes * 60000), bytes[(eol + 1)..]));
				_timerDueMs.Add(_stats.NowMs + (long)(minutes * 60000));
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Console.Error.WriteLine("Автоматические команды: " + e.Message);
		}
	}

	/// <summary>Выложить запросы команд, чей срок настал; <paramref name="all"/> — всех сразу.</summary>
	public void ProcessTimers(bool all)
	{
		long now = _stats.NowMs;
		for (int k = 0; k < _timerCommands.Count; k++)
		{
			var (inPath, periodMs, request) = _timerCommands[k];
			if (!all && now < _timerDueMs[k])
				continue;
			_timerDueMs[k] = now + periodMs;
			try { File.WriteAllBytes(inPath, request); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				Console.Error.WriteLine("Автоматическая команда " + inPath + ": " + e.Message);
			}
		}
	}
}
