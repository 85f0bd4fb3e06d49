using System;
using System.IO;
using Milezo.Core.Records;

namespace Milezo.Core.Trees;

/// <summary>
/// Loads the root account tree from <c>ACNT.A3P</c>: the root record, then
/// each group followed by its leaves, as announced by the NumLink counts.
/// Group and root saldos are rebuilt from their children.
/// </summary>
public static class AccountTreeLoader
{
    public static AccountTree Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Нет файла " + path, path);
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    public static AccountTree Load(Stream stream)
    {
        long length = stream.Length;
        // The file must hold at least the root and only whole records; a trailing partial record
        // is rejected.
        if (length < AcntRecord.Size || length % AcntRecord.Size != 0)
        {
            throw new InvalidDataException(
                $"Размер файла счетов ({length}) не кратен размеру записи {AcntRecord.Size} (режим сжатия не поддерживается).");
        }

        long expected = length / AcntRecord.Size;
        long read = 0;

        // The first record is the root.
        var root = ReadNode(stream, ref read);

        // Every blank is removed from every name, so "10 1" loads as "101" and lookups must omit
        // blanks.
        root.Record.Name1 = RemoveSpaces(root.Record.Name1);
        // The root saldo is rebuilt below as the sum of its groups.
        root.Record.Saldo0 = 0;
        ResetFields(root.Record);

        // The file has only two levels under the root; a group's NumLink counts leaves.
        for (int i = 0; i < root.Record.NumLink; i++)
        {
            var group = ReadNode(stream, ref read);
            group.Record.Name1 = RemoveSpaces(group.Record.Name1);
            // A group with leaves gets its saldo rebuilt from them; a group without leaves keeps
            // its stored saldo.
            if (group.Record.NumLink != 0) group.Record.Saldo0 = 0;
            ResetFields(group.Record);

            for (int j = 0; j < group.Record.NumLink; j++)
            {
                var leaf = ReadNode(stream, ref read);
                leaf.Record.Name1 = RemoveSpaces(leaf.Record.Name1);
                leaf.Record.Link = 0;
                // Forced to 0, so a leaf never has children in the loaded tree.
                leaf.Record.NumLink = 0;
                ResetFields(leaf.Record);

                group.Record.Saldo0 += leaf.Record.Saldo0;
                leaf.Parent = group;
                group.AddChild(leaf);
            }
            group.Parent = root;
            root.AddChild(group);
            // This runs after the group's leaves are summed, so the root total includes them.
            root.Record.Saldo0 += group.Record.Saldo0;
        }

        // Upward walks must stop at a node that is its own parent, not at null.
        root.Parent = root; // root is its own parent

        // Records left over beyond the NumLink counts fail here; too few records fail in ReadNode.
        if (read != expected)
        {
            throw new InvalidDataException(
                $"Структура файла счетов не сходится: прочитано {read} записей из {expected}.");
        }

        return new AccountTree(root, (int)read);
    }

    private static AccountNode ReadNode(Stream stream, ref long read)
    {
        AcntRecord raw;
        try
        {
            raw = AcntRecord.Read(stream);
        }
        catch (EndOfStreamException ex)
        {
            // A short read becomes the same exception type as the other structure errors.
            throw new InvalidDataException(
                "Структура файла счетов не сходится: записей меньше, чем объявлено в NumLink.", ex);
        }
        read++;
        return new AccountNode(raw);
    }

    private static void ResetFields(AcntRecord record)
    {
        // Runtime fields are cleared on every loaded record.
        record.RestPtr = 0;
        record.NcallsZ = 0;
        record.MC = 0;
        record.M_OD = 0;
        record.M_OK = 0;
        // Cached length of the second name.
        record.Name2Len = (byte)record.GetRest().Name2.Length;
    }

    /// <summary>Drops every blank from an account name.</summary>
    private static string RemoveSpaces(string s)
    {
        // removes every space (not just trailing ones)
        return s.Replace(" ", "");
    }
}
