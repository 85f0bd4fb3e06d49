using Milezo.Core.Box;

namespace Milezo.Core.Indexes;

public sealed class NQuickIndex
{
    // Корневая вершина покрывает весь диапазон байтов ключа, чтобы любой байт
    // мог служить индексом в Children корня без проверок выхода за границы.
    private Node _root = new(0, 255);

    public int NodeCount { get; private set; } = 1;
    public int AddCount { get; private set; }

    // Добавляет пару (key, value) в дерево, расширяя диапазон вершин и создавая
    // цепочку дочерних вершин под оставшиеся байты ключа.
    public void Add(ReadOnlySpan<byte> key, long value)
    {
        CheckKeyLength(key);

        var node = _root;
        foreach (byte c in key)
        {
            if (c < node.C0)
            {
                // Расширяем диапазон назад: дочерние указатели сдвигаются в хвост массива.
                var children = new Node[node.C1 - c + 1];
                // The old slots shift by C0 - c, because index 0 now means byte c. For example,
                // range 10..12 widened by c = 8 puts the old slots at 2..4.
                Array.Copy(node.Children, 0, children, node.C0 - c, node.Children.Length);
                node.Children = children;
                node.C0 = c;
            }
            else if (c > node.C1)
            {
                // Расширяем диапазон вперёд: дочерние указатели остаются в начале массива.
                var children = new Node[c - node.C0 + 1];
                Array.Copy(node.Children, 0, children, 0, node.Children.Length);
                node.Children = children;
                node.C1 = c;
            }

            int index = c - node.C0;
            var child = node.Children[index];
            if (child is null)
            {
                child = new Node(c, c); // новая вершина с одиночным диапазоном
                node.Children[index] = child;
                NodeCount++;
            }

            node = child;
        }

        // Setting a key a second time overwrites its value; AddCount counts calls, not distinct
        // keys.
        node.Value = value;
        AddCount++;
    }

    // Возвращает значение, найденное по ключу; 0 означает «ключ не найден».
    public long Find(ReadOnlySpan<byte> key)
    {
        CheckKeyLength(key);

        var node = _root;
        foreach (byte c in key)
        {
            if (c < node.C0 || c > node.C1)
                return 0;

            var child = node.Children[c - node.C0];
            if (child is null)
                return 0;

            node = child;
        }

        // A node that is only a prefix of a longer key returns 0 here, the same result as a
        // missing key. A stored value of 0 cannot be told apart from a missing one.
        return node.Value;
    }

    public void Clear()
    {
        _root = new Node(0, 255);
        NodeCount = 1;
        AddCount = 0;
    }

    public void Add(string key, long value) => Add(MilezoEncoding.Cp866.GetBytes(key), value);

    public long Find(string key) => Find(MilezoEncoding.Cp866.GetBytes(key));

    private static void CheckKeyLength(ReadOnlySpan<byte> key)
    {
        if (key.Length > 255)
            throw new ArgumentException("Длина ключа не может превышать 255 байт (Pascal-строка).", nameof(key));
    }

    private sealed class Node
    {
        internal byte C0;
        internal byte C1;
        internal long Value;
        internal Node[] Children;

        internal Node(byte c0, byte c1)
        {
            C0 = c0;
            C1 = c1;
            Children = new Node[c1 - c0 + 1];
        }
    }
}
