/*
 * Reads fixed-size records into a CasTree, depth first. Each record is followed by the subtrees of
 * its nonzero list slots, in ascending slot order. The file size must be a whole number of
 * records. The number of records consumed must equal that count, so both a short and an overlong
 * file are rejected.
 */
using Milezo.Core.Box;
using Milezo.Core.Records;

namespace Milezo.Core.Trees;

/// <summary>
/// Загрузка milezo.cas в CasTree. Чистый аналог LoadTree из FILE_cas.cpp: запись 321 байт,
/// магия 31415926 в BalloonL определяет наличие баллона (хелпа) в BalloonS; список слотов –
/// MaxL=15; число прочитанных записей должно совпасть с размером файла (иначе ошибка формата).
/// </summary>
public static class CasTreeLoader
{
    public const int BalloonMagic = 31415926;

    /// <summary>Группа – до 48 символов имени, операция – до 25.</summary>
    private const int GroupNameLimit = 48;
    private const int CasNameLimit = 25;

    public static CasTree Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Нет файла " + path, path);
        }

        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    /// <summary>Загрузка из любого потока.</summary>
    public static CasTree Load(Stream stream)
    {
        // With 321-byte records, a 963-byte file must hold exactly 3 records. An empty file, or a
        // size that leaves a remainder, fails before any read.
        long fileSize = stream.Length;
        long recordCount = fileSize / OldCasRecord.Size;
        if (fileSize < OldCasRecord.Size || fileSize % OldCasRecord.Size != 0)
        {
            throw new InvalidDataException(
                $"Размер файла видов операций ({fileSize}) не кратен размеру записи {OldCasRecord.Size}.");
        }

        long read = 0;
        CasNode root = LoadNode(stream, null, ref read);
        if (read != recordCount)
        {
            // Records left over after the root's subtree is complete also count as corruption.
            throw new InvalidDataException($"Битое дерево видов операций: прочитано {read} записей из {recordCount}.");
        }

        return new CasTree(root, (int)read);
    }

    private static CasNode LoadNode(Stream stream, CasNode? parent, ref long read)
    {
        OldCasRecord rec;
        try
        {
            rec = OldCasRecord.Read(stream);
        }
        catch (EndOfStreamException e)
        {
            // A nonzero slot pointing past the end of the stream surfaces here instead of as an
            // end-of-stream error.
            throw new InvalidDataException("Битое дерево видов операций: записей меньше, чем требуют ссылки List.", e);
        }

        read++;
        // Names are cut to 48 chars for records with the Group flag and to 25 for the rest.
        string name = rec.Group ? Truncate(rec.Name, GroupNameLimit) : Truncate(rec.Name, CasNameLimit);
        string? help = null;
        // Help text is taken only when the magic value is present and the text is not all spaces.
        if (rec.BalloonL == BalloonMagic && !IsEmpty(rec.BalloonS))
        {
            help = rec.BalloonS;
        }

        var node = new CasNode(parent, rec.Group, name, help);
        // Records with the Group flag are leaves: their list slots are never followed. For other
        // records, each child is stored under its slot number 1..ListLimit.
        if (!rec.Group)
        {
            for (int i = 1; i <= OldCasRecord.ListLimit; i++)
            {
                if (rec.GetList(i) == 0) continue;
                node.AddChild(i, LoadNode(stream, node, ref read));
            }
        }

        return node;
    }

    private static string Truncate(string s, int limit) => s.Length > limit ? s[..limit] : s;

    private static bool IsEmpty(string s)
    {
        foreach (char c in s)
        {
            if (c != ' ') return false;
        }

        return true;
    }
}
