using System.Collections.Generic;

namespace Milezo.Core.Trees;

/// <summary>
/// Дерево видов операций (CAS.RUL). Лист — <see cref="CasNode"/> с <see cref="CasNode.IsGroup"/> = true;
/// у прочих узлов есть дочерние ссылки.
/// </summary>
public sealed class CasTree
{
    /// <summary>
    /// RecordCount is the count the loader actually consumed, which the loader checks against the
    /// file length before building the tree.
    /// </summary>
    internal CasTree(CasNode root, int recordCount)
    {
        Root = root;
        RecordCount = recordCount;
    }

    /// <summary>Корень — первая запись файла.</summary>
    public CasNode Root { get; }

    /// <summary>Сколько записей CAS.RUL прочитано, включая корень.</summary>
    public int RecordCount { get; }

    /// <summary>
    /// Обход в глубину в прямом порядке, дети — по порядку ссылок.
    /// </summary>
    public IEnumerable<CasNode> Preorder()
    {
        var stack = new Stack<CasNode>();
        stack.Push(Root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            // Children are pushed in reverse so the first link is popped first, which keeps
            // preorder in link order without recursion.
            for (int i = node.Children.Count - 1; i >= 0; i--)
                stack.Push(node.Children[i].Node);
        }
    }
}
