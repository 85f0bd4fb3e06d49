/*
 * Maps byte keys of up to 255 bytes to a record number and a text payload, using a trie. Each
 * node's children array covers only the byte range C0..C1 seen so far. Add widens that range as
 * new bytes arrive and creates missing nodes. TryFind follows the same path without changing
 * anything, and DumpEntries walks the trie depth first. A record number of 0 marks a node without
 * a record, so an entry added with 0 can be neither found nor listed.
 */
using Milezo.Core.Box;

namespace Milezo.Core.Indexes;

// Индекс нумерованных записей. Корневой узел покрывает весь диапазон 0..255.
public sealed class ExtrdIndex
{
    private Node _root = new(0, 255);

    public int NodeCount { get; private set; } = 1;
    /// <summary>
    /// Counts every Add with a non-empty key, including calls that overwrite an existing key.
    /// </summary>
    public int AddCount { get; private set; }

    public void Add(ReadOnlySpan<byte> key, long recordNumber, string payload)
    {
        // The length check comes before the empty test, so an overlong key throws while an empty
        // key is silently ignored.
        CheckKeyLength(key);
        if (key.IsEmpty)
            return;

        var node = _root;
        foreach (byte c in key)
        {
            if (c < node.C0)
            {
                // Example: a node covering 66..66 that receives byte 65 gets a two-slot array, its
                // old child moves to slot 1, and C0 becomes 65.
                var children = new Node[node.C1 - c + 1];
                Array.Copy(node.Children, 0, children, node.C0 - c, node.Children.Length);
                node.Children = children;
                node.C0 = c;
            }
            else if (c > node.C1)
            {
                var children = new Node[c - node.C0 + 1];
                Array.Copy(node.Children, 0, children, 0, node.Children.Length);
                node.Children = children;
                node.C1 = c;
            }

            int index = c - node.C0;
            var child = node.Children[index];
            if (child is null)
            {
                child = new Node(c, c);
                node.Children[index] = child;
                NodeCount++;
            }

            node = child;
        }

        // Adding an existing key overwrites its number and payload.
        node.RecordNumber = recordNumber;
        node.Payload = payload;
        AddCount++;
    }

    // Возвращает true, если запись с таким ключом найдена; иначе recordNumber = 0 и Payload = null.
    public bool TryFind(ReadOnlySpan<byte> key, out long recordNumber, out string? payload)
    {
        CheckKeyLength(key);
        recordNumber = 0;
        payload = null;

        if (key.IsEmpty)
            return false;

        var node = _root;
        foreach (byte c in key)
        {
            if (c < node.C0 || c > node.C1)
                return false;

            var child = node.Children[c - node.C0];
            if (child is null)
                return false;

            node = child;
        }

        // Nodes that exist only as part of a longer key's path hold record number 0.
        if (node.RecordNumber == 0)
            return false;

        recordNumber = node.RecordNumber;
        payload = node.Payload;
        return true;
    }

    public void Clear()
    {
        _root = new Node(0, 255);
        NodeCount = 1;
        AddCount = 0;
    }

    // Все записи индекса: ключ, номер записи и полезная нагрузка. Обход в глубину по байтам ключа
    // даёт лексикографический порядок в кодировке Cp866.
    internal IEnumerable<(string Key, long RecordNumber, string? Payload)> DumpEntries()
    {
        // path is shared by every level of Walk: each level pushes its byte before descending and
        // pops it afterwards. At each yield path holds exactly the bytes from the root to that
        // node. A node is yielded before its children, so a key comes before its longer
        // extensions.
        var path = new List<byte>();
        foreach (var entry in Walk(_root))
            yield return entry;

        IEnumerable<(string, long, string?)> Walk(Node node)
        {
            if (node.RecordNumber != 0)
                yield return (MilezoEncoding.Cp866.GetString(path.ToArray()), node.RecordNumber, node.Payload);
            for (int i = 0; i < node.Children.Length; i++)
            {
                var child = node.Children[i];
                if (child is null)
                    continue;
                path.Add((byte)(node.C0 + i));
                foreach (var entry in Walk(child))
                    yield return entry;
                path.RemoveAt(path.Count - 1);
            }
        }
    }

    public void Add(string key, long recordNumber, string payload) =>
        Add(MilezoEncoding.Cp866.GetBytes(key), recordNumber, payload);

    public bool TryFind(string key, out long recordNumber, out string? payload) =>
        TryFind(MilezoEncoding.Cp866.GetBytes(key), out recordNumber, out payload);

    private static void CheckKeyLength(ReadOnlySpan<byte> key)
    {
        if (key.Length > 255)
            throw new ArgumentException("Длина ключа не может превышать 255 байт (Pascal-строка).", nameof(key));
    }

    /// <summary>
    /// Children[i] is the child for byte C0 + i; a null slot is a byte never added under this node.
    /// </summary>
    private sealed class Node
    {
        internal byte C0;
        internal byte C1;
        internal long RecordNumber;
        internal string? Payload;
        internal Node[] Children;

        internal Node(byte c0, byte c1)
        {
            C0 = c0;
            C1 = c1;
            Children = new Node[c1 - c0 + 1];
        }
    }
}
