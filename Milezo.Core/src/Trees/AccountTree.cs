using System.Collections.Generic;

namespace Milezo.Core.Trees;

/// <summary>
/// Root account tree loaded from <c>ACNT.A3P</c>: the root record comes
/// first, then each group followed by its leaves.
/// </summary>
public sealed class AccountTree
{
    private Dictionary<string, AccountNode>? _byName;

    internal AccountTree(AccountNode root, int count)
    {
        Root = root;
        Count = count;
    }

    public AccountNode Root { get; }
    public int Count { get; }

    /// <summary>Pre-order descendant traversal.</summary>
    public IEnumerable<AccountNode> Preorder()
    {
        // Only the root, its children and their children are visited; deeper nodes are skipped.
        yield return Root;
        foreach (var group in Root.Children)
        {
            yield return group;
            foreach (var leaf in group.Children) yield return leaf;
        }
    }

    /// <summary>Exact name match; first match in pre-order.</summary>
    public AccountNode? Find(string name)
    {
        // Built on first lookup. After a rename or insert, InvalidateNameIndex must run or Find
        // returns the old mapping.
        _byName ??= BuildIndex();
        return _byName.TryGetValue(name, out var node) ? node : null;
    }

    /// <summary>
    /// Test mode: the category account of user <paramref name="rid"/> ("K" + number) under the root,
    /// created once.
    /// </summary>
    public void AddCategories(int rid)
    {
        string name = "K" + rid;
        if (Find(name) == null) AccountTreeEdit.MakeAcnt(this, Root, name, "Категория пользователя " + rid, 1);
    }

    /// <summary>Discards the cached name index after structural edits.</summary>
    public void InvalidateNameIndex() => _byName = null;

    /// <summary>
    /// One pass over the tree instead of per-lookup scans, keeping the
    /// first-match-in-preorder semantics.
    /// </summary>
    private Dictionary<string, AccountNode> BuildIndex()
    {
        // Ordinal comparison makes lookups case- and byte-exact; Count only sizes the table.
        var index = new Dictionary<string, AccountNode>(Count, StringComparer.Ordinal);
        // TryAdd keeps the earlier node, so a duplicate name resolves to its first pre-order
        // position.
        foreach (var node in Preorder()) index.TryAdd(node.Name1, node);
        return index;
    }
}
