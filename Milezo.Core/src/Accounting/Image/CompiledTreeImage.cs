/*
 * Writes and reads a binary image of compiled tree state in five sections: coefficient names, a
 * shared string table, a pool of command programs keyed by file name and document flag, and
 * per-node group info keyed by preorder position. Write registers every string before writing the
 * table, so later writes only look up indexes. Read consumes the sections in the same order and
 * relinks pooled programs against newly compiled first and library programs. It fills the caller's
 * list instead of touching a tree, so Attach must then be called with a tree whose preorder walk
 * matches the one written.
 */
using Milezo.Core.CompUnit;
using Milezo.Core.Forms;
using Milezo.Core.Trees;

namespace Milezo.Core.Accounting.Image;

/// <summary>
/// Serialized tree state image.
/// </summary>
internal static class CompiledTreeImage
{
    /// <summary>
    /// The section order here is the file format: Read reads the same fields in the same order and
    /// widths, so any change must be made on both sides.
    /// </summary>
    public static void Write(
        BinaryWriter writer,
        CasTree casTree,
        CasTreeCompiler compiled,
        IReadOnlyDictionary<CrossEntry, int> crossPositions,
        IReadOnlyDictionary<(string FileName, bool Document), IReadOnlyList<CmdNode>> ownPrograms) {
        // Registers the three string fields of each command ahead of time. WriteCmd also calls
        // Ref, so a string missed here would get an index past the table already written and could
        // not be read back.
        void CollectCmdStrings(ImageStringTable strings, IReadOnlyList<CmdNode> cmds) {
            foreach (var command in cmds) {
                strings.Ref(command.Ps);
                strings.Ref(command.Ls);
                strings.Ref(command.String1);
            }
        }

        // A sparse list of (preorder number, group info) for tree nodes.
        var groupInfos = new List<(int PreorderIndex, CasGroupInfo Info)>();
        // The counter advances for every node, not only for nodes with group info. With infos on
        // the first and fourth nodes, the recorded indexes are 0 and 3.
        var preorderIndex = 0;
        foreach (var node in casTree.Preorder()) {
            if (node.GroupInfo is { } info) {
                groupInfos.Add((preorderIndex, info));
            }

            preorderIndex++;
        }

        // Coefficient names are written directly, outside the string table, and Read takes them
        // first.
        writer.Write(compiled.FileCoefficientNames.Count);
        foreach (var name in compiled.FileCoefficientNames) {
            ImageIo.WriteString(writer, name);
        }

        // ToList fixes one enumeration order. The indexes given here match the order in which pool
        // entries are written below, and Read addresses programs by these positions.
        var poolList = ownPrograms.ToList();
        var poolIndex = new Dictionary<(string FileName, bool Document), int>(poolList.Count);
        for (var index = 0; index < poolList.Count; index++) {
            poolIndex.Add(poolList[index].Key, index);
        }

        var strings = new ImageStringTable();
        foreach (var entry in poolList) {
            var (fileName, _) = entry.Key;
            var program = entry.Value;
            strings.Ref(fileName);
            CollectCmdStrings(strings, program);
        }

        // Only inline programs (ResolvePool returns -2) need their command strings collected here.
        // Pooled ones were collected above, and -1 means Prog is null.
        foreach (var (_, info) in groupInfos) {
            strings.Ref(info.ODebet);
            strings.Ref(info.OCredit);
            strings.Ref(info.OParameter);
            strings.Ref(info.ODollar);
            strings.Ref(info.PDebet?.Name1);
            strings.Ref(info.PCredit?.Name1);
            if (ResolvePool(info, poolIndex) < 0 && info.Prog != null) {
                CollectCmdStrings(strings, info.Prog);
            }
        }

        // The table must precede every reference to it, because Read loads it before any index is
        // used.
        strings.WriteTo(writer);
        writer.Write(poolList.Count);
        foreach (var entry in poolList) {
            var (fileName, document) = entry.Key;
            var program = entry.Value;
            writer.Write(strings.Ref(fileName));
            writer.Write(document);
            writer.Write(program.Count);
            foreach (var command in program) {
                WriteCmd(writer, strings, command);
            }
        }

        writer.Write(groupInfos.Count);
        foreach (var (preorderIndex2, info) in groupInfos) {
            writer.Write(preorderIndex2);
            writer.Write(strings.Ref(info.ODebet));
            writer.Write(strings.Ref(info.OCredit));
            writer.Write(strings.Ref(info.OParameter));
            writer.Write(strings.Ref(info.ODollar));
            // Bit layout: 0 ODocument, 1 OHotKey, 2 OBreak, 3 OContinue, 4 OUsedSumma, 5
            // OMultiLine, 6 OConstFlag. For example, ODocument with OBreak gives 1 + 4 = 5.
            byte flags = 0;
            if (info.ODocument) {
                flags |= 1 << 0;
            }

            if (info.OHotKey) {
                flags |= 1 << 1;
            }

            if (info.OBreak) {
                flags |= 1 << 2;
            }

            if (info.OContinue) {
                flags |= 1 << 3;
            }

            if (info.OUsedSumma) {
                flags |= 1 << 4;
            }

            if (info.OMultiLine) {
                flags |= 1 << 5;
            }

            if (info.OConstFlag) {
                flags |= 1 << 6;
            }

            writer.Write(flags);
            writer.Write(info.OPragma[0]);
            writer.Write(info.OPragma[1]);
            writer.Write(info.OConstValue);
            WriteRef(writer, strings, info.PDebet);
            WriteRef(writer, strings, info.PCredit);
            // The link is stored as its position from crossPositions, or -1 when there is no link
            // or it is not found. Read indexes cross.Chain with this value, so the positions must
            // be chain positions.
            writer.Write(info.PCross is { } link &&
                         crossPositions.TryGetValue(link, out var crossIndex)
                ? crossIndex
                : -1);
            // -1 means no program and nothing follows. An index of 0 or more names a pool entry,
            // and -2 means the command count and commands follow inline.
            var poolReference = ResolvePool(info, poolIndex);
            writer.Write(poolReference);
            if (poolReference == -2 && info.Prog != null) {
                writer.Write(info.Prog.Count);
                foreach (var command in info.Prog) {
                    WriteCmd(writer, strings, command);
                }
            }
        }
    }

    /// <summary>
    /// Reads an Int32 count and then that many commands, matching the count-then-commands layout
    /// used for pooled and inline programs.
    /// </summary>
    private static CmdNode[] ReadCmds(BinaryReader reader, ImageStringTable strings) {
        var count = reader.ReadInt32();
        var program = new CmdNode[count];
        for (var index = 0; index < count; index++) {
            program[index] = ReadCmd(reader, strings);
        }

        return program;
    }

    /// <summary>
    /// Char fields go out as ushort and string fields as string-table indexes, where -1 stands for
    /// null or empty.
    /// </summary>
    private static void WriteCmd(
        BinaryWriter writer, ImageStringTable strings, CmdNode cmd) {
        writer.Write((ushort)cmd.Cmd);
        writer.Write(cmd.SrcLine);
        writer.Write(cmd.SrcPos);
        writer.Write(cmd.SrcFile);
        writer.Write(cmd.Rdb);
        writer.Write((ushort)cmd.C1);
        writer.Write((ushort)cmd.C2);
        writer.Write(cmd.NFun);
        writer.Write(strings.Ref(cmd.Ps));
        writer.Write(strings.Ref(cmd.Ls));
        writer.Write(cmd.M);
        writer.Write((ushort)cmd.Varia1C1);
        writer.Write((ushort)cmd.Varia1C2);
        writer.Write((ushort)cmd.Varia2C1);
        writer.Write((ushort)cmd.Varia2C2);
        writer.Write(cmd.Double1);
        writer.Write(cmd.Int1);
        writer.Write(cmd.Int2);
        writer.Write(strings.Ref(cmd.String1));
        writer.Write(cmd.NextIfIndex);
    }

    /// <summary>
    /// A string index of -1 reads back as "", so null string fields come back empty.
    /// </summary>
    private static CmdNode ReadCmd(BinaryReader reader, ImageStringTable strings) => new() {
        Cmd = (char)reader.ReadUInt16(),
        SrcLine = reader.ReadInt32(),
        SrcPos = reader.ReadInt32(),
        SrcFile = reader.ReadByte(),
        Rdb = reader.ReadDouble(),
        C1 = (char)reader.ReadUInt16(),
        C2 = (char)reader.ReadUInt16(),
        NFun = reader.ReadInt32(),
        Ps = strings[reader.ReadInt32()],
        Ls = strings[reader.ReadInt32()],
        M = reader.ReadInt32(),
        Varia1C1 = (char)reader.ReadUInt16(),
        Varia1C2 = (char)reader.ReadUInt16(),
        Varia2C1 = (char)reader.ReadUInt16(),
        Varia2C2 = (char)reader.ReadUInt16(),
        Double1 = reader.ReadDouble(),
        Int1 = reader.ReadInt32(),
        Int2 = reader.ReadInt32(),
        String1 = strings[reader.ReadInt32()],
        NextIfIndex = reader.ReadInt32()
    };

    /// <summary>
    /// ownPrograms, when given, receives the pooled programs exactly as read, before linking.
    /// groupInfos is appended to and not cleared.
    /// </summary>
    public static CasTreeCompiler Read(
        BinaryReader reader,
        string workDirName,
        AccountTree accounts,
        FactsStore facts,
        CrossMatrix cross,
        List<(int PreorderIndex, CasGroupInfo Info)> groupInfos,
        Dictionary<(string FileName, bool Document), IReadOnlyList<CmdNode>>? ownPrograms = null) {
        var count = reader.ReadInt32();
        var names = new List<string>(count);
        for (var index = 0; index < count; index++) {
            names.Add(ImageIo.ReadString(reader));
        }

        var strings = ImageStringTable.ReadFrom(reader);

        var poolCount = reader.ReadInt32();
        var programs = new (string FileName, bool Document, IReadOnlyList<CmdNode> Program)[poolCount];
        for (var index = 0; index < poolCount; index++) {
            var fileName = strings[reader.ReadInt32()];
            var document = reader.ReadBoolean();
            programs[index] = (fileName, document, ReadCmds(reader, strings));
            if (ownPrograms != null) {
                ownPrograms[(fileName, document)] = programs[index].Program;
            }
        }

        FormProgram? firstProgram = null;
        FormProgram? libraryProgram = null;
        // The first program is compiled only when some pooled program has Document set, and the
        // library program only when the pool is non-empty. Linking below assumes these conditions.
        if (programs.Any(static pool => pool.Document)) {
            firstProgram = FormRunner.CompileFirstProgram(workDirName, accounts, facts);
        }

        if (programs.Length != 0) {
            libraryProgram = FormRunner.CompileLibraryProgram(workDirName, accounts, facts);
        }

        var groupCount = reader.ReadInt32();
        for (var index = 0; index < groupCount; index++) {
            var preorderIndex = reader.ReadInt32();
            var info = new CasGroupInfo {
                ODebet = strings[reader.ReadInt32()],
                OCredit = strings[reader.ReadInt32()],
                OParameter = strings[reader.ReadInt32()],
                ODollar = strings[reader.ReadInt32()]
            };
            var flags = reader.ReadByte();
            info.ODocument = (flags & (1 << 0)) != 0;
            info.OHotKey = (flags & (1 << 1)) != 0;
            info.OBreak = (flags & (1 << 2)) != 0;
            info.OContinue = (flags & (1 << 3)) != 0;
            info.OUsedSumma = (flags & (1 << 4)) != 0;
            info.OMultiLine = (flags & (1 << 5)) != 0;
            info.OConstFlag = (flags & (1 << 6)) != 0;
            info.OPragma[0] = reader.ReadInt64();
            info.OPragma[1] = reader.ReadInt64();
            info.OConstValue = reader.ReadDouble();
            info.PDebet = ReadRef(reader, strings, accounts);
            info.PCredit = ReadRef(reader, strings, accounts);
            var crossIndex = reader.ReadInt32();
            if (crossIndex >= 0) {
                info.PCross = cross.Chain[crossIndex];
            }

            // Pooled programs are linked per group, with the entry's Document flag choosing the
            // first-program link. Inline programs are used as read, unlinked, and -1 leaves Prog
            // untouched.
            var poolReference = reader.ReadInt32();
            if (poolReference >= 0) {
                var pool = programs[poolReference];
                info.Prog = pool.Document
                    ? FormRunner.LinkWithFirst(pool.Program, firstProgram, libraryProgram)
                    : FormRunner.LinkWithLibrary(pool.Program, libraryProgram);
            } else if (poolReference == -2) {
                info.Prog = ReadCmds(reader, strings);
            }

            groupInfos.Add((preorderIndex, info));
        }

        return CasTreeCompiler.RestoreFromImage(names);
    }

    /// <summary>Attaches group information to the restored tree.</summary>
    public static void Attach(
        CasTree casTree, List<(int PreorderIndex, CasGroupInfo Info)> groupInfos) {
        // Add throws if two entries share a preorder index.
        var infoAt = new Dictionary<int, CasGroupInfo>(groupInfos.Count);
        foreach (var (groupIndex, groupInfo) in groupInfos) {
            infoAt.Add(groupIndex, groupInfo);
        }

        // The numbering must repeat Write's walk. Indexes with no matching node are ignored, and
        // nodes without an entry keep their current GroupInfo.
        var preorderIndex = 0;
        foreach (var node in casTree.Preorder()) {
            if (infoAt.TryGetValue(preorderIndex, out var info)) {
                node.GroupInfo = info;
            }

            preorderIndex++;
        }
    }

    /// <summary>Program number for a group: the index in the pool, -1 (without a program) or -2 (inline).</summary>
    internal static int ResolvePool(CasGroupInfo info,
        IReadOnlyDictionary<(string FileName, bool Document), int> poolIndex) {
        // A group without a program never reaches the pool, whatever its ODollar.
        if (info.Prog == null) {
            return -1;
        }

        // The pool key is formed from ODollar and ODocument.
        return poolIndex.TryGetValue((info.ODollar, info.ODocument), out var index) ? index : -2;
    }

    /// <summary>
    /// Writes a presence flag, then the index of Name1. An empty or null Name1 writes -1, which
    /// reads back as "" and is passed to Find.
    /// </summary>
    internal static void WriteRef(BinaryWriter writer, ImageStringTable strings, AccountNode? node) {
        writer.Write(node != null);
        if (node != null) {
            writer.Write(strings.Ref(node.Name1));
        }
    }

    /// <summary>
    /// A false flag gives null. Otherwise the node is looked up by name in the given tree, so the
    /// result depends on that tree's contents.
    /// </summary>
    internal static AccountNode? ReadRef(BinaryReader reader, ImageStringTable strings, AccountTree accounts) {
        if (!reader.ReadBoolean()) {
            return null;
        }

        return accounts.Find(strings[reader.ReadInt32()]);
    }
}
