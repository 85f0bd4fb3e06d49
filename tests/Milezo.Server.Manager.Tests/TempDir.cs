/*
 * Gives each test a fresh, uniquely named folder under the system temp path. It creates files from
 * slash-separated relative paths and deletes the whole tree on Dispose.
 */
namespace Milezo.Server.Manager.Tests;

/// <summary>Временный каталог теста; удаляется вместе с содержимым.</summary>
internal sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mgrtest-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    /// <summary>
    /// Splits on "/" so tests can write one path style on any OS, and creates the missing parent
    /// folders first. The text defaults to "x" because most tests only need the file to exist.
    /// </summary>
    public string File(string relative, string text = "x")
    {
        var path = Path(relative.Split('/'));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
