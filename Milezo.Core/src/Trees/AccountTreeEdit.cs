using System;
using System.IO;
using System.Linq;
using System.Text;
using Milezo.Core.Accounting;
using Milezo.Core.Records;

namespace Milezo.Core.Trees;

/// <summary>
/// Account-tree editing and persistence: ACNT.A3P holds the live tree,
/// ACNT.BAK the previous one, ACNT.TMP the file being written.
/// </summary>
public static class AccountTreeEdit
{
    /// <summary>
    /// Creates an account under <paramref name="parent"/> with default
    /// fields, inserts it and re-sorts the children by name. Name2Len is the
    /// length of the second name; <paramref name="trueMonth"/> goes into the
    /// month field.
    /// </summary>
    public static AccountNode MakeAcnt(AccountTree tree, AccountNode parent,
        string n1, string n2, int trueMonth)
    {
        var raw = new AcntRecord(new byte[AcntRecord.Size]);
        var name = new byte[11];
        // The field is first filled with ten dots, so bytes past a shorter name keep dots rather
        // than zeros.
        PascalString.Write(name, "..........");
        // The name is cut to 10 characters, the field's capacity, before encoding.
        var n1Bytes = MilezoEncoding.Cp866.GetBytes(n1.Length > 10 ? n1[..10] : n1);
        name[0] = (byte)n1Bytes.Length;
        Array.Copy(n1Bytes, 0, name, 1, n1Bytes.Length);
        raw.SetName1Field(name);

        var child = new AccountNode(raw);
        // Only direct children of the root get this flag; other new accounts keep 0.
        if (ReferenceEquals(parent, tree.Root)) raw.Aflag = MilezoEncoding.Cp866.GetBytes("н")[0];
        raw.NumLink = 0;
        raw.Saldo0 = 0;
        raw.ZeroC = 8190;
        raw.ZeroD = 8190;
        raw.M_OD = 0;
        raw.M_OK = 0;
        raw.L_OD = 0;
        raw.L_OK = 0;
        raw.MC = (byte)trueMonth;
        raw.FilterF = true;

        // Rest part: nine empty parameters, the ninth starting at 1.
        var rest = new AcntRestRecord(new byte[AcntRestRecord.Size]);
        rest.Name2 = n2;
        for (int p = 1; p <= AcntRestRecord.ParamLimit; p++) { rest.SetParamName(p, ""); rest.SetParamV0(p, 0); rest.SetParamLV(p, 0); }
        // After the loop clears all nine, the ninth parameter's V0 starts at 1.0.
        rest.SetParamV0(9, 1.0);
        raw.SetRest(rest);
        // Taken from the stored name, not from n2.
        raw.Name2Len = (byte)rest.Name2.Length;

        parent.Record.NcallsZ = 0;
        child.Parent = parent;
        // Insert first, then SortAcnt reorders.
        parent.InsertChildFirst(child);
        // NumLink must match the child count; the loader reads exactly NumLink children per node.
        parent.Record.NumLink++;
        SortAcnt(parent);
        tree.InvalidateNameIndex();
        return child;
    }

    /// <summary>SortAcnt: bubble sort children by Name1 ascending, then recurse.</summary>
    public static void SortAcnt(AccountNode node)
    {
        var children = node.ChildrenMutable;
        if (children.Count == 0) return;
        bool swapped;
        do
        {
            swapped = false;
            for (int i = 0; i + 1 < children.Count; i++)
            {
                // Ordinal comparison orders names by character code, not by culture.
                if (string.CompareOrdinal(children[i].Name1, children[i + 1].Name1) > 0)
                {
                    (children[i], children[i + 1]) = (children[i + 1], children[i]);
                    swapped = true;
                }
            }
        } while (swapped);
        // Every descendant is re-sorted, not just the direct children.
        foreach (var child in children) SortAcnt(child);
    }

    /// <summary>SaveAcnts: write the tree to ACNT.A3P, rotating the old one to ACNT.BAK.</summary>
    public static void SaveAccounts(string workDirName, AccountTree tree)
    {
        var path = Path.Combine(workDirName, "ACNT.A3P");
        var bak = Path.Combine(workDirName, "ACNT.BAK");
        var tmp = Path.Combine(workDirName, "ACNT.TMP");
        // A leftover ACNT.TMP is removed so FileMode.Create starts from an empty file.
        if (File.Exists(tmp)) File.Delete(tmp);
        // The whole tree is written before the live file is touched, so a failed write leaves
        // ACNT.A3P as it was.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            SaveNode(stream, tree.Root);
        if (File.Exists(bak)) File.Delete(bak);
        // Between this move and the next, ACNT.A3P is absent; ACNT.BAK holds the old tree and
        // ACNT.TMP the new one.
        if (File.Exists(path)) File.Move(path, bak);
        File.Move(tmp, path);
    }

    /// <summary>Emergency save (error path): ACNT.TMP then replaces ACNT.EMG.</summary>
    public static void SaveAccountsEmergency(string workDirName, AccountTree tree)
    {
        var path = Path.Combine(workDirName, "ACNT.TMP");
        var emg = Path.Combine(workDirName, "ACNT.EMG");
        if (File.Exists(path)) File.Delete(path);
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            SaveNode(stream, tree.Root);
        // Any existing ACNT.EMG is overwritten, and there is no backup rotation.
        File.Move(path, emg, true);
    }

    private static void SaveNode(Stream stream, AccountNode node)
    {
        // Keep Name2Len = length of the second name.
        var rest = node.Record.GetRest();
        // Clamped to 255 because the field is a single byte.
        node.Record.Name2Len = (byte)Math.Min(rest.Name2.Length, 255);
        // Each node is written before its children, the order the loader reads back.
        node.Record.Write(stream);
        foreach (var child in node.Children) SaveNode(stream, child);
    }

    /// <summary>SaveAcntsVarTwo: same layout with each account's month-12 saldo and parameters, written to ACNT.E.</summary>
    public static void SaveAccountsVarTwo(string workDirName, AccountTree tree)
    {
        // FileMode.Create replaces any existing ACNT.E, and there is no temp-file step.
        using var stream = new FileStream(Path.Combine(workDirName, "ACNT.E"), FileMode.Create, FileAccess.Write);
        SaveNodeVarTwo(stream, tree, tree.Root);
    }

    private static void SaveNodeVarTwo(Stream stream, AccountTree tree, AccountNode node)
    {
        // The month-12 saldo and parameters go into a separate AcntRecord, not into node.Record.
        var copy = new AcntRecord(node.Record.GetBytes());
        var name = copy.Name1;
        copy.Saldo0 = AccountMath.SA(tree, name, 12);
        var rest = copy.GetRest();
        for (int p = 1; p <= AcntRestRecord.ParamLimit; p++) rest.SetParamV0(p, AccountMath.PP(tree, name, 12, p));
        copy.SetRest(rest);
        copy.Name2Len = (byte)Math.Min(rest.Name2.Length, 255);
        copy.Write(stream);
        foreach (var child in node.Children) SaveNodeVarTwo(stream, tree, child);
    }
}
