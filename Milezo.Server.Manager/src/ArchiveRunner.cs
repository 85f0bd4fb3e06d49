using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Milezo.Core.Diag;

namespace Milezo.Server.Manager;

/// <summary>Архив с разностным режимом.</summary>
/// <remarks>
/// Всегда снимок средствами ОС (не архивный бит NTFS): работает на FAT32, не зависит от внешних утилит. В каталог архивов
/// кладётся <c>&lt;база&gt;.manifest.json</c> {относительный-путь→длина+mtime}; разностный добавляет только изменённое/новое. Удаление не
/// отслеживается — восстановление: полный + разностные поверх.
/// </remarks>
public static class ArchiveRunner
{
    private const int OpenRetries = 5;
    private const string StagingPrefix = ".milezo-copy-";

    private static readonly TimeSpan OpenRetryPause = TimeSpan.FromMilliseconds(300);

    private sealed class Manifest
    {
        public Dictionary<string, FileMark> Files { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed record FileMark(long Length, long LastWriteUtcTicks);

    private static readonly string[] DefaultExcludes = ["_SRVNEW_.LCK", "_STATUS_.MILEZO", "*.TMP", "ACNT.EMG", "INFLATIO.TMP", "_BASEIMG_.MILEZO"];

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string[] AlwaysExcluded = ["_ARCPAUSE_.MILEZO", "_ARCPAUSE_.MILEZO.TMP"];

    /// <summary>Срок действия просьбы о паузе: позже сервер снимает её сам.</summary>
    private static readonly TimeSpan PauseDeadline = TimeSpan.FromMinutes(30);
    /// <summary>Сколько всего ждать, пока сервер перейдёт в паузу.</summary>
    private static readonly TimeSpan PauseBusyTimeout = TimeSpan.FromMinutes(10);
    /// <summary>Сколько ждать ответа на просьбу, пока сервер не занят; без ответа — снимок без паузы.</summary>
    private static readonly TimeSpan PauseNoAckTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PausePoll = TimeSpan.FromMilliseconds(200);

    /// <summary>Фактический исход ожидания архивной паузы.</summary>
    private enum PauseResult
    {
        /// <summary>Не нужна: сервер не работает или спит (гибернация).</summary>
        NotNeeded,
        /// <summary>Сервер перешёл в архивную паузу.</summary>
        Paused,
        /// <summary>Сервер не ответил (старая версия?): снимок без паузы.</summary>
        NoAck,
    }

    /// <summary>Пора ли снимать архив: период отсчитывается от даты последнего архива, а не от его точного времени.</summary>
    public static bool IsDue(ArchiveOptions opt, DateTime now)
    {
        if (!opt.Enabled || opt.PeriodDays < 1 || string.IsNullOrEmpty(opt.DestDir))
            return false;
        // A TimeOfDay that fails to parse disables scheduling rather than falling back to
        // midnight.
        if (!TimeSpan.TryParse(opt.TimeOfDay, out var at) || now.TimeOfDay < at)
            return false;
        if (opt.LastArchiveUtc is { } last)
            return last.ToLocalTime().Date.AddDays(opt.PeriodDays) <= now.Date;
        return true;
    }

    public sealed record ArchiveResult(bool Success, string ArchivePath, int FileCount,
        long TotalBytes, IReadOnlyList<string> Skipped, string Message);

    public static ArchiveResult Run(BaseEntry entry) => Run(entry, afterEachFile: null);

    /// <summary>
    /// <paramref name="afterEachFile"/> — для тестов: вызывается после копирования каждого файла.
    /// <paramref name="pauseNoAckTimeout"/> — замена <see cref="PauseNoAckTimeout"/> для тестов.
    /// </summary>
    internal static ArchiveResult Run(BaseEntry entry, Action<string>? afterEachFile, TimeSpan? pauseNoAckTimeout = null)
    {
        ArchiveOptions opt = entry.Archive ?? new ArchiveOptions();
        List<string> skipped = [];
        if (string.IsNullOrWhiteSpace(opt.DestDir))
            return new ArchiveResult(false, "", 0, 0, skipped, "не задан каталог архивов");

        // The staging folder sits inside DestDir and has a random name, so parallel or leftover
        // runs never share one. The outer finally deletes it on every exit path, and
        // CleanupLeftovers sweeps the prefix on startup.
        string copyDir = Path.Combine(opt.DestDir, StagingPrefix + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(opt.DestDir);
            var files = BuildFileList(entry);
            // Служебные файлы паузы исключаются всегда.
            var excludes = new List<string>(opt.Excludes.Count > 0 ? opt.Excludes : DefaultExcludes);
            excludes.AddRange(AlwaysExcluded);
            files = files.Where(f => !IsExcluded(entry.DataDir, f, excludes)).ToList();

            string manifestPath = ManifestPath(opt, entry.Name);
            var manifest = LoadManifest(manifestPath);

            string pausedNote = "";
            // Keys are source paths, values are the matching staging copies. The zip is built only
            // from entries here, so files that were skipped or vanished never reach the archive.
            var copied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // байт-снимок в папке копий, по абсолютному пути
            // Просьба о паузе снимается до любого выхода.
            Dictionary<string, FileMark> before;
            List<string> toCopy;
            List<string> raced;
            bool pauseRequested = false;
            try
            {
                var pause = EnterPause(entry.DataDir, pauseNoAckTimeout ?? PauseNoAckTimeout, out pauseRequested, out var pausedStart);
                if (pause == PauseResult.NoAck) // старый сервер
                    pausedNote = ", БЕЗ архивной паузы (сервер не ответил на паузу — старая версия?) — согласованность журналов не гарантируется";

                // Marks are taken before any copying starts. Together with the second snapshot
                // after copying, they reveal files written during the copy.
                before = SnapshotMarks(entry.DataDir, files);
                toCopy = opt.Incremental
                    ? files.Where(f => Changed(manifest, entry.DataDir, f)).ToList()
                    : files;

                // Файлы сначала копируются во временный каталог, архив собирается уже из копий:
                // пауза держится только на время копирования.
                foreach (string file in toCopy)
                {
                    if (!File.Exists(file))
                        continue;
                    string copy = Path.Combine(copyDir, EntryName(entry.DataDir, file).Replace('/', Path.DirectorySeparatorChar));
                    if (TryCopyFile(file, copy))
                    {
                        copied[file] = copy;
                        afterEachFile?.Invoke(file);
                    }
                    else
                        skipped.Add(file);
                }

                // Отметки снимаются заново после копирования; расхождение с исходными — файл менялся во время копирования.
                raced = SnapshotMarks(entry.DataDir, toCopy)
                    .Where(kv => !before.TryGetValue(kv.Key, out var mark) || mark != kv.Value)
                    .Select(kv => kv.Key)
                    .ToList();

                // Copying happened while the server was meant to be paused, so the pause must
                // still hold and must be the same one: a changed StartTime means the server
                // restarted and re-entered a pause in between. If so, the copies may be
                // inconsistent, and nothing is archived and the manifest is left untouched.
                if (pause == PauseResult.Paused && !StillPaused(entry.DataDir, pausedStart))
                    return new ArchiveResult(false, "", 0, 0, skipped, "архивная пауза прервалась (сервер перезапущен или остановлен) — архив не сделан, будет повторён");
            }
            finally
            {
                // pauseRequested is set through an out parameter before EnterPause starts waiting.
                // So the request is also withdrawn when the wait or the copying throws, and when
                // the early return above is taken.
                if (pauseRequested)
                    ReleasePause(entry.DataDir);
            }

            long archiveBytes = 0;
            string archivePath = "";
            if (copied.Count > 0)
            {
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                archivePath = UniquePath(Path.Combine(opt.DestDir, $"{SafeFileName(entry.Name)}-{stamp}{(opt.Incremental ? "-inc" : "")}.zip"));
                // The zip is created in Create mode and streams each entry without seeking back.
                // Disposing it writes the central directory before the manifest is saved.
                using var zip = new ZipArchive(new FileStream(archivePath, FileMode.CreateNew), ZipArchiveMode.Create);
                foreach (var (file, copy) in copied)
                {
                    if (!TryAddFile(zip, EntryName(entry.DataDir, file), copy, out long length))
                        skipped.Add(file);
                    else
                        archiveBytes += length;
                }
            }

            // Манифест переписывается только если ничего не пропущено — в том числе при «без изменений».
            if (skipped.Count == 0)
            {
                var fresh = new Manifest();
                // The manifest is built from the marks taken before copying, not after. A file
                // that changed during the copy is dropped, so it counts as new next time and is
                // never recorded with a size or time its archived bytes do not match.
                foreach (var (file, mark) in before)
                    if (!raced.Contains(file, StringComparer.OrdinalIgnoreCase))
                        fresh.Files[file] = mark; // изменившиеся во время копирования войдут в следующий разностный
                SaveManifest(manifestPath, fresh);
            }

            // This also covers an incremental run with nothing changed, which still rewrote the
            // manifest above.
            if (toCopy.Count == 0)
                return new ArchiveResult(true, "", 0, 0, skipped, "без изменений" + pausedNote);

            // A file gone before its copy (deleted by the server) is neither copied nor skipped.
            int archived = copied.Count - skipped.Count(copied.ContainsKey);
            string note = $"{archived} файлов, {archiveBytes / 1024} КБ"
                + (skipped.Count > 0 ? $", пропущено: {skipped.Count}" : "")
                + pausedNote
                + (raced.Count > 0 ? $", изменились во время архива: {raced.Count} (войдут в следующий разностный)" : "");
            // The count is of the copies that reached the zip: those skipped while zipping are
            // subtracted.
            return new ArchiveResult(skipped.Count == 0, archivePath, archived, archiveBytes, skipped, note);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ArchiveResult(false, "", 0, 0, skipped, $"ошибка: {ex.Message}");
        }
        finally
        {
            TryDeleteDirectory(copyDir);
        }
    }

    /// <summary>
    /// Кладёт просьбу о паузе и ждёт, пока сервер в неё перейдёт. Пока сервер занят (пересборка, сохранение, загрузка,
    /// останов), отсчёт ожидания ответа начинается заново; общий предел — <see cref="PauseBusyTimeout"/>.
    /// </summary>
    private static PauseResult EnterPause(string dataDir, TimeSpan noAckTimeout, out bool requested, out DateTime? pausedStart)
    {
        requested = false;
        pausedStart = null;
        var status = ReadStatusStable(dataDir);
        // A stale status file is read as "server not running", so no pause file is written at all.
        if (!status.IsFresh || status.State is "down" or "standby")
            return PauseResult.NotNeeded; // сервер не работает или спит — ждать нечего
        ArchivePause.Request(dataDir, DateTime.UtcNow + PauseDeadline);
        requested = true;
        var waited = Stopwatch.StartNew();
        var noAck = Stopwatch.StartNew();
        // noAck is restarted whenever the server reports it is busy, so NoAck needs noAckTimeout
        // of continuous idle silence. The total wait is still capped by PauseBusyTimeout.
        while (waited.Elapsed < PauseBusyTimeout)
        {
            status = ReadStatusStable(dataDir);
            // The status going stale mid-wait means the server stopped. Copying without a pause is
            // then consistent, and requested stays true so Run still removes the request.
            if (!status.IsFresh)
                return PauseResult.NotNeeded; // база погашена: просьбу отзывает finally Run
            if (status.State == "archive_pause")
            {
                pausedStart = status.StartTime;
                return PauseResult.Paused;
            }
            if (status.Rebuilding || status.Saving || status.State is "loading" or "stopping")
                noAck.Restart(); // сервер занят — отсчёт ожидания ответа сначала
            else if (noAck.Elapsed > noAckTimeout)
                return PauseResult.NoAck; // не ответил — вероятно, старый сервер
            Thread.Sleep(PausePoll);
        }
        return PauseResult.NoAck; // сервер так и не перешёл в паузу
    }

    /// <summary>Чтение статуса с повторами, если файл застали во время перезаписи.</summary>
    private static BaseStatus ReadStatusStable(string dataDir)
    {
        string statusPath = Path.Combine(dataDir, "_STATUS_.MILEZO");
        var status = BaseStatus.Read(dataDir);
        // ServerTime being null with the file present is taken to mean the file was read
        // mid-rewrite. The read is retried up to 20 times, 50 ms apart, about one second in total.
        for (int attempt = 0; attempt < 20 && status.ServerTime is null && File.Exists(statusPath); attempt++)
        {
            Thread.Sleep(50);
            status = BaseStatus.Read(dataDir);
        }
        return status;
    }

    private static bool StillPaused(string dataDir, DateTime? pausedStart)
    {
        var status = ReadStatusStable(dataDir);
        // Comparing StartTime rejects a pause belonging to a later server start.
        return status is { IsFresh: true, State: "archive_pause" } && status.StartTime == pausedStart;
    }

    private static void ReleasePause(string dataDir)
    {
        try
        {
            ArchivePause.Release(dataDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ManagerLog.Write($"архив: не удалось снять архивную паузу в {dataDir}: {ex.Message} — " +
                $"сервер снимет её сам через {PauseDeadline.TotalMinutes:0} мин");
        }
    }

    /// <summary>При запуске менеджера: снять оставшуюся от прошлого сеанса архивную паузу и удалить временные каталоги копий.</summary>
    public static void CleanupLeftovers(IReadOnlyList<BaseEntry> entries)
    {
        foreach (var entry in entries)
        {
            // Only the main pause file is checked here. A leftover .TMP alone does not trigger a
            // release.
            if (File.Exists(Path.Combine(entry.DataDir, "_ARCPAUSE_.MILEZO")))
            {
                ReleasePause(entry.DataDir);
                ManagerLog.Write($"[{entry.Name}] при старте менеджера снята архивная пауза прошлого сеанса");
            }

            string? destDir = entry.Archive?.DestDir;
            if (destDir is null || destDir.Length == 0 || !Directory.Exists(entry.Archive!.DestDir))
                continue;
            foreach (string leftover in Directory.EnumerateDirectories(entry.Archive!.DestDir, StagingPrefix + "*"))
                TryDeleteDirectory(leftover);
        }
    }

    private static void TryDeleteDirectory(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Заблокированный каталог удалится при следующем запуске менеджера.
        }
    }

    /// <summary>Копирует файл с повторами; источник открывается с разделяемым доступом, чтобы не мешать писателю.</summary>
    private static bool TryCopyFile(string path, string copy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        for (int attempt = 0; attempt < OpenRetries; attempt++)
        {
            try
            {
                // Writers keep their write and delete access, and an open the writer blocks is
                // retried up to OpenRetries times, 300 ms apart.
                using (var source = new FileStream(path,
                    FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var dest = new FileStream(copy, FileMode.Create, FileAccess.Write))
                    source.CopyTo(dest);
                // The copy keeps the source's write time, because TryAddFile stamps the zip entry
                // from the file it reads, which is the copy.
                File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(path));
                return true;
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // A file that vanished is not retried. It is reported as skipped.
                return false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt + 1 == OpenRetries)
                    return false;
                Thread.Sleep(OpenRetryPause);
            }
        }
        return false;
    }

    /// <summary>
    /// Без явных <see cref="ArchiveOptions.Includes"/> — все файлы базы; иначе только перечисленные
    /// (каталоги, маски, файлы).
    /// </summary>
    private static List<string> BuildFileList(BaseEntry entry)
    {
        string root = entry.DataDir;
        var result = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        if (entry.Archive is null || entry.Archive.Includes.Count == 0)
        {
            AddRecursive(result, root);
            return result.ToList();
        }

        foreach (string raw in entry.Archive.Includes)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            // Rooted includes may point outside DataDir. EntryName stores such files under _EXT/.
            string path = Path.IsPathRooted(raw) ? raw : Path.Combine(root, raw);
            if (Directory.Exists(path))
                AddRecursive(result, path);
            else if (raw.Contains('*') || raw.Contains('?'))
            {
                string dir = Path.GetDirectoryName(path)!;
                string mask = Path.GetFileName(path);
                // A bare mask such as "*.DAT" has no directory part. It is matched against file
                // names across the whole base, including subfolders, while a mask with a directory
                // searches only that folder.
                if (string.IsNullOrEmpty(Path.GetDirectoryName(raw))) // маска без каталога — ищем по всей базе
                {
                    foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                        if (MatchMask(Path.GetFileName(f), mask))
                            result.Add(f);
                }
                else if (Directory.Exists(dir))
                    foreach (string f in Directory.EnumerateFiles(dir, mask))
                        result.Add(f);
            }
            else if (File.Exists(path))
                result.Add(path);
        }
        return result.ToList();
    }

    private static void AddRecursive(SortedSet<string> result, string dir)
    {
        // В результат попадают только файлы, вложенные каталоги обходятся.
        foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            result.Add(f);
    }

    /// <summary>Шаблоны — регистронезависимые маски по имени файла или пути внутри базы.</summary>
    private static bool IsExcluded(string dataDir, string file, List<string> excludes)
    {
        string name = Path.GetFileName(file);
        foreach (string raw in excludes)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            if (raw.Contains('*') || raw.Contains('?'))
            {
                if (MatchMask(name, raw))
                    return true;
            }
            else
            {
                string path = Path.IsPathRooted(raw) ? raw : Path.Combine(dataDir, raw);
                // The separator is appended so that the exclude "LOG" matches "LOG\x" but not
                // "LOGS\x". An exact match covers a single file.
                if (file.StartsWith(path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(file, path, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Обычная маска с * и ? без артефактов DOS: «x*» совпадает с x.TMP так же, как с x.</summary>
    private static bool MatchMask(string name, string mask)
    {
        // This is greedy matching with one backtrack point. On a mismatch after '*', the star
        // absorbs one more character and matching resumes after it. For example, "a*c" against
        // "abbc" backtracks twice before it matches.
        int n = 0, m = 0, star = -1, star_n = 0;
        while (n < name.Length)
        {
            if (m < mask.Length && (mask[m] == '?' || char.ToUpperInvariant(mask[m]) == char.ToUpperInvariant(name[n])))
                (n, m) = (n + 1, m + 1);
            else if (m < mask.Length && mask[m] == '*')
                (star, star_n) = (m++, n);
            else if (star >= 0)
                (m, n) = (star + 1, ++star_n);
            else
                return false;
        }
        // Trailing stars match an empty tail, so "x*" matches "x".
        while (m < mask.Length && mask[m] == '*')
            m++;
        return m == mask.Length;
    }

    /// <summary>Длина и время записи каждого существующего файла, по имени внутри архива.</summary>
    private static Dictionary<string, FileMark> SnapshotMarks(string dataDir, IEnumerable<string> files)
    {
        var map = new Dictionary<string, FileMark>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            var info = new FileInfo(file);
            if (info.Exists)
                map[EntryName(dataDir, file)] = new FileMark(info.Length, info.LastWriteTimeUtc.Ticks);
        }
        return map;
    }

    private static bool Changed(Manifest manifest, string dataDir, string file)
    {
        var info = new FileInfo(file);
        if (!info.Exists)
            return false;
        // An entry missing from the manifest, including when the manifest is empty or corrupt,
        // forces a copy. A lost manifest therefore turns the run into a full archive.
        if (!manifest.Files.TryGetValue(EntryName(dataDir, file), out var mark))
            return true;
        return mark.Length != info.Length || mark.LastWriteUtcTicks != info.LastWriteTimeUtc.Ticks;
    }

    private static string EntryName(string dataDir, string file)
    {
        string rel = Path.GetRelativePath(dataDir, file);
        // The ".." segments and drive colons are replaced so that entries for outside files stay
        // inside the archive's root. For example, "..\\..\\D:\\x" becomes "_EXT/_/_/D_/x".
        if (rel.StartsWith("..", StringComparison.Ordinal)) // файл вне каталога базы
            rel = "_EXT/" + rel.Replace("..", "_").Replace(':', '_');
        return rel.Replace('\\', '/');
    }

    /// <summary>Добавляет файл в архив с повторами при занятости.</summary>
    private static bool TryAddFile(ZipArchive zip, string entryName, string path, out long length)
    {
        for (int attempt = 0; attempt < OpenRetries; attempt++)
        {
            try
            {
                using var source = new FileStream(path,
                    FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                // Local time is used because ZipArchiveEntry stores a DateTimeOffset in the DOS
                // date format.
                entry.LastWriteTime = File.GetLastWriteTime(path);
                using var dest = entry.Open();
                source.CopyTo(dest);
                // This is the uncompressed length, so the KB figure in the message is not the
                // archive size.
                length = source.Length;
                return true;
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt + 1 == OpenRetries)
                    break;
                Thread.Sleep(OpenRetryPause);
            }
        }
        length = 0;
        return false;
    }

    private static string ManifestPath(ArchiveOptions opt, string baseName) =>
        Path.Combine(opt.DestDir, SafeFileName(baseName) + ".manifest.json");

    private static string SafeFileName(string name) =>
        new(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());

    private static Manifest LoadManifest(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(path)) ?? new Manifest();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Повреждённый манифест = полный архив (полный всегда работоспособен).
        }
        return new Manifest();
    }

    private static void SaveManifest(string path, Manifest manifest)
    {
        // The file is written to a temporary name and then moved over the target, so a crash never
        // leaves a half-written manifest. At worst it leaves the old manifest and a .TMP file.
        string tmp = path + ".TMP";
        File.WriteAllText(tmp, JsonSerializer.Serialize(manifest, JsonOptions));
        File.Move(tmp, path, overwrite: true);
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path))
            return path;
        string dir = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        for (int i = 1; ; i++)
        {
            // Names continue "-1", "-2" and so on when two runs land in the same second.
            // FileMode.CreateNew in Run still fails if another run races to the same name.
            string candidate = Path.Combine(dir, $"{name}-{i}.zip");
            if (!File.Exists(candidate))
                return candidate;
        }
    }
}
