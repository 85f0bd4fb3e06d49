/*
 * Stores account records in a binary image as a count followed by length-prefixed byte blocks,
 * taken in the tree's ancestor-first preorder. Read only collects the blocks; Overlay writes them
 * back into an existing tree by walking the same preorder, so block i goes to the i-th node.
 */
using Milezo.Core.Trees;

namespace Milezo.Core.Accounting.Image;

// Account records at the image layer: preorder (ancestor-before-descendant) account records,
// overlaid onto a tree of the same shape.
internal static class AccountsImage
{
    public static void Write(BinaryWriter writer, AccountTree accounts)
    {
        List<byte[]> records = [];
        foreach (AccountNode node in accounts.Preorder())
        {
            records.Add(node.Record.GetBytes());
        }

        Write(writer, records);
    }

    public static void Write(BinaryWriter writer, List<byte[]> records)
    {
        writer.Write(records.Count);
        foreach (byte[] recordBytes in records)
        {
            writer.Write(recordBytes.Length);
            writer.Write(recordBytes);
        }
    }

    public static List<byte[]> Read(BinaryReader reader)
    {
        int count = ImageIo.ReadCount(reader, 4);
        List<byte[]> result = new(count);
        for (int i = 0; i < count; i++)
        {
            result.Add(reader.ReadBytes(ImageIo.ReadCount(reader, 1)));
        }

        return result;
    }

    // The counts must already agree (the accounts-table fingerprint guarantees it).
    public static void Overlay(List<byte[]> records, AccountTree accounts)
    {
        int i = 0;
        foreach (AccountNode node in accounts.Preorder())
        {
            // Too few or leftover records throw InvalidDataException; nodes visited before the
            // failure already hold their restored bytes.
            if (i >= records.Count)
            {
                throw new InvalidDataException("Образ базы: записей счетов меньше, чем узлов дерева.");
            }

            node.Record.RestoreBytes(records[i++]);
        }

        if (i != records.Count)
        {
            throw new InvalidDataException("Образ базы: записей счетов больше, чем узлов дерева.");
        }
    }
}
