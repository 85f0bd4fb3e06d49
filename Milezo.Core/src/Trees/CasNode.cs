using Milezo.Core.Accounting;
using Milezo.Core.CompUnit;

namespace Milezo.Core.Trees;

/// <summary>One CAS tree node: a group or an item, with slot-numbered children.</summary>
public sealed class CasNode
{
    /// <summary>
    /// Children stay in insertion order with their slot beside them; slots are neither sorted nor
    /// checked for duplicates.
    /// </summary>
    private readonly List<(int Slot, CasNode Node)> _children = new();

    internal CasNode(CasNode? parent, bool isGroup, string name, string balloon)
    {
        Parent = parent;
        IsGroup = isGroup;
        Name = name;
        Balloon = balloon;
    }

    public CasNode? Parent { get; }
    public bool IsGroup { get; }
    public string Name { get; }
    public string Balloon { get; }
    /// <summary>
    /// Stays null until assigned after construction.
    /// </summary>
    public CasGroupInfo? GroupInfo { get; internal set; }
    public IReadOnlyList<(int Slot, CasNode Node)> Children => _children;

    internal void AddChild(int slot, CasNode child) => _children.Add((slot, child));
}

/// <summary>Option metadata of a CAS group.</summary>
public sealed class CasGroupInfo
{
    public bool ODocument { get; internal set; }
    public bool OHotKey { get; internal set; }
    public bool OBreak { get; internal set; }
    public bool OContinue { get; internal set; }
    public string ODebet { get; internal set; } = "";
    public string OCredit { get; internal set; } = "";
    public bool OUsedSumma { get; internal set; }
    public bool OMultiLine { get; internal set; }
    public string OParameter { get; internal set; } = "";
    public IReadOnlyList<CmdNode>? Prog { get; internal set; }
    public string ODollar { get; internal set; } = "";
    /// <summary>
    /// The array reference is fixed, but callers can overwrite both entries, which start at -1.
    /// </summary>
    public long[] OPragma { get; } = new long[] { -1, -1 };
    public bool OConstFlag { get; internal set; }
    public double OConstValue { get; internal set; }

    // Resolved accounts and cross entry
    public AccountNode? PDebet { get; internal set; }
    public AccountNode? PCredit { get; internal set; }
    public CrossEntry? PCross { get; internal set; }
}
