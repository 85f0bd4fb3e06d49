using System.Collections.Generic;
using Milezo.Core.Records;

namespace Milezo.Core.Trees;

/// <summary>
/// One account (<see cref="AcntRecord"/>) in the account tree: root, group
/// or leaf, with a parent link and an ordered child list.
/// </summary>
public sealed class AccountNode
{
    private readonly List<AccountNode> _children = new();
    private string? _name1;

    internal AccountNode(AcntRecord record)
    {
        Record = record;
    }

    /// <summary>Parent node; a loaded root is its own parent.</summary>
    public AccountNode? Parent { get; internal set; }

    /// <summary>
    /// Cached on first read. Record.Name1 must be final before then, or later changes are not seen
    /// here.
    /// </summary>
    public string Name1 => _name1 ??= Record.Name1;
    public double Saldo0 => Record.Saldo0;
    public byte Aflag => Record.Aflag;
    public IReadOnlyList<AccountNode> Children => _children;
    public AcntRecord Record { get; }

    /// <summary>The record's rest part (second name and parameters).</summary>
    public AcntRestRecord Rest => Record.GetRest();

    internal void AddChild(AccountNode child) => _children.Add(child);

    internal void InsertChildFirst(AccountNode child) => _children.Insert(0, child);

    /// <summary>
    /// This is the live list for in-place sorting. Reordering it does not touch Parent links or the
    /// record's NumLink.
    /// </summary>
    internal List<AccountNode> ChildrenMutable => _children;
}
