// Что есть в новых .NET и чего нет в .NET Framework 4.8 (менеджер собирается под net48):
// члены-расширения тех же имён, чтобы исходники менеджера и связанные файлы ядра оставались как есть.
// Языковые средства (record, init, Index/Range и пр.) даёт пакет PolySharp.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System.Runtime.CompilerServices
{
    // Срез массива a[i..j]: компилятор вызывает RuntimeHelpers.GetSubArray, которого в net48 нет.
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

// Вне пространств имён: расширения видны и менеджеру, и связанным файлам ядра (File.Move в ArchivePause).
internal static class NetFrameworkCompat
{
    static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    extension(Environment)
    {
        /// <summary>Монотонные миллисекунды (по Stopwatch) — в расчётах участвуют только разности.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    extension(Path)
    {
        public static bool IsPathFullyQualified(string path)
            => OnWindows
                ? path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
                  || path.StartsWith(@"\\", StringComparison.Ordinal)
                : path.StartsWith("/", StringComparison.Ordinal);

        /// <summary>Путь <paramref name="path"/> относительно каталога <paramref name="relativeTo"/>.</summary>
        public static string GetRelativePath(string relativeTo, string path)
        {
            var cmp = OnWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            char[] seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var from = Path.GetFullPath(relativeTo).Split(seps, StringSplitOptions.RemoveEmptyEntries);
            var to = Path.GetFullPath(path).Split(seps, StringSplitOptions.RemoveEmptyEntries);
            int common = 0;
            while (common < from.Length && common < to.Length && string.Equals(from[common], to[common], cmp))
                common++;
            // Разные диски: общего корня нет, путь остаётся полным.
            if (common == 0 && OnWindows) return Path.GetFullPath(path);
            var parts = Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common)).ToArray();
            return parts.Length == 0 ? "." : string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
    }

    extension(File)
    {
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }
    }

    extension(TextBox box)
    {
        /// <summary>Подсказка в пустом поле: в Windows — EM_SETCUEBANNER; Mono подсказок не рисует.</summary>
        public string PlaceholderText
        {
            set
            {
                if (!OnWindows) return;
                void Apply() => SendMessage(box.Handle, 0x1501, (IntPtr)1, value);
                if (box.IsHandleCreated) Apply();
                else box.HandleCreated += (_, _) => Apply();
            }
        }
    }

    public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;
    public static bool EndsWith(this string s, char c) => s.Length > 0 && s[s.Length - 1] == c;

    public static TValue? GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) where TKey : notnull
        => dictionary.TryGetValue(key, out var value) ? value : default;

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
