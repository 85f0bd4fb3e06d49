using System.Diagnostics;

namespace Milezo.Core.Box;

/// <summary>
/// Аккумуляторы статистики по пользователям в разрезе категорий команд:
/// число команд (.<see cref="UserStats.Count"/>) и суммарное время выполнения в тиках
/// (.<see cref="UserStats.Tiks"/>).
/// </summary>
public sealed class ServerStatistics
{
    public const int CategoryCount = 7;
    /// <summary>
    /// One tick is 1/18 second: 36 ticks are 2 seconds.
    /// </summary>
    public const double TicksPerSecond = 18.0;

    public static readonly char[] CategoryLetters = { 'O', 'D', 'A', 'J', 'R', 'E', 'X' };

    public sealed class UserStats
    {
        public long[] Count { get; } = new long[CategoryCount];
        public long[] Tiks { get; } = new long[CategoryCount];
        public long[] Max { get; } = new long[CategoryCount];
        public string[] BadCommand { get; } = new string[CategoryCount];
        public long[] LastMs { get; } = new long[CategoryCount];
        public string[] LastCommand { get; } = new string[CategoryCount];
        public long TotalCount { get; set; }
        public long TotalTiks { get; set; }

        public UserStats()
        {
            // LastMs starts at -1 so a category never used can be told from one used at 0 ms.
            for (int i = 0; i < CategoryCount; i++) { BadCommand[i] = ""; LastCommand[i] = ""; LastMs[i] = -1; }
        }
    }

    private readonly List<UserStats> _users = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _lastActivityMs = -1;

    public ServerStatistics(int userCount)
    {
        // Indexes run from 0 to userCount-1; an index outside that range throws when used.
        for (int i = 0; i < userCount; i++) { _users.Add(new UserStats()); }
        StartTime = DateTime.Now;
    }

    public DateTime StartTime { get; }

    /// <summary>Тики (1/18 с) с момента создания статистики.</summary>
    public long TicksSinceStart => (long)(_clock.Elapsed.TotalSeconds * TicksPerSecond);

    /// <summary>Переводит тики в секунды для формирования отчётов.</summary>
    public static double TikToSec(long ticks) => ticks / TicksPerSecond;

    /// <summary>Аккумуляторы пользователя.</summary>
    public UserStats this[int userIndex] => _users[userIndex];

    /// <summary>
    /// Номер категории по букве команды (O, D, A, J, R, E); всё остальное — последняя категория (X).
    /// </summary>
    public static int CategoryOf(char c) => c switch
    {
        'O' => 0, 'D' => 1, 'A' => 2, 'J' => 3, 'R' => 4, 'E' => 5, _ => 6,
    };

    public void Record(int userIndex, char c, long tiks, string command)
    {
        UserStats stats = _users[userIndex];
        stats.TotalCount++;
        stats.TotalTiks += tiks;

        // Any letter other than O, D, A, J, R and E, including lower case, is counted under X.
        int category = CategoryOf(c);
        stats.Count[category]++;
        stats.Tiks[category] += tiks;
        long now = _clock.ElapsedMilliseconds;
        stats.LastMs[category] = now;
        // Only the first 40 characters of the last command are kept, while BadCommand keeps the
        // slowest command in full.
        stats.LastCommand[category] = command.Length <= 40
            ? command
            : command[..40];
        // Written atomically so LastActivityMs can be read from another thread without a torn
        // 64-bit value; the per-user counters are not.
        System.Threading.Interlocked.Exchange(ref _lastActivityMs, now);

        // Strictly greater, so among equally slow commands the first one stays as BadCommand; a
        // zero-tick command never sets it.
        if (tiks > stats.Max[category])
        {
            stats.Max[category] = tiks;
            stats.BadCommand[category] = command;
        }
    }

    /// <summary>Монотонное время, мс с момента создания статистики.</summary>
    public long NowMs => _clock.ElapsedMilliseconds;

    /// <summary>Время последней выполненной команды; -1, пока команд не было.</summary>
    public long LastActivityMs => System.Threading.Interlocked.Read(ref _lastActivityMs);
}
