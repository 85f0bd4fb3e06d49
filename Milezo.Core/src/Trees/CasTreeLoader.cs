using System.IO;
using Milezo.Core.Records;

namespace Milezo.Core.Trees;

/// <summary>
/// Загрузчик дерева видов операций (CAS.RUL): записи по 321 байту идут в порядке
/// прямого обхода в глубину, у узла до 15 ссылок List.
/// </summary>
public static class CasTreeLoader
{
    /// <summary>Признак заполненного баллона в записи.</summary>
    public const int BalloonMagic = 31415926;

    private const int GroupNameLimit = 48;    // name: string[48]
    private const int CasNameLimit = 25;      // name: string[25]

    /// <summary>Загрузка справочника из файла CAS.RUL.</summary>
    /// <param name="path">Путь к CAS.RUL.</param>
    public static CasTree Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"Нет файла {path}", path);
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    /// <summary>Загрузка справочника видов операций: длина потока обязана быть кратна 321 (иначе InvalidDataException); корневой узел = первая запись.</summary>
    public static CasTree Load(Stream stream)
    {
        const int recordSize = OldCasRecord.Size;
        long streamLength = stream.Length;
        // An empty file or any trailing partial record is rejected before parsing. For example 642
        // bytes gives two records and 700 bytes is an error.
        if (streamLength < recordSize || streamLength % recordSize != 0)
            throw new InvalidDataException(
                $"Размер файла видов операций ({streamLength}) не кратен размеру записи {recordSize}.");
        long expectedRecords = streamLength / recordSize;
        long read = 0;
        CasNode root = LoadNode(stream, null, ref read);
        // Links that reach fewer records than the file holds leave unread records, which also
        // counts as a broken tree.
        if (read != expectedRecords)
            throw new InvalidDataException(
                $"Битое дерево видов операций: прочитано {read} записей из {expectedRecords}.");
        return new CasTree(root, (int)read);
    }

    // Глубина рекурсии равна глубине дерева CAS.RUL.
    private static CasNode LoadNode(Stream stream, CasNode? parent, ref long read)
    {
        OldCasRecord record;
        try
        {
            record = OldCasRecord.Read(stream);
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException(
                "Битое дерево видов операций: записей меньше, чем требуют ссылки List.", ex);
        }
        read++;

        string name;
        // Records marked Group are leaves here and keep 48 characters of name; other nodes keep
        // 25.
        if (record.Group)
            name = Truncate(record.Name, GroupNameLimit);               // name: string[48]
        else
            name = Truncate(record.Name, CasNameLimit);                 // name: string[25]

        string? balloon = null;
        // The balloon text is used only when the magic number is present and the text is not all
        // spaces.
        if (record.BalloonL == BalloonMagic && !IsEmpty(record.BalloonS))
            balloon = record.BalloonS;

        var node = new CasNode(parent, record.Group, name, balloon);
        // Leaf records carry no links; their List fields are not read.
        if (!record.Group)
        {
            // Ссылки просматриваются по возрастанию индекса List1..List15.
            for (int i = 1; i <= OldCasRecord.ListLimit; i++)
            {
                if (record.GetList(i) == 0) continue;
                // Children follow their parent directly in the stream, so recursion order must
                // match the file's preorder layout. A non-zero link only means a child exists; its
                // value is not used as a position.
                node.AddChild(i, LoadNode(stream, node, ref read));
            }
        }
        return node;
    }

    private static string Truncate(string s, int limit)
        => s.Length <= limit ? s : s[..limit];

    // строка пуста или состоит из одних пробелов
    private static bool IsEmpty(string s)
    {
        foreach (char c in s)
            if (c != ' ') return false;
        return true;
    }
}
