/*
 * Writes and reads the cross matrix chain: a string table of the D and C names, then each entry's
 * scalar fields, thirteen body values for months 0 to 12, and its link slots as chain indexes or
 * -1. Read rebuilds the entries in chain order and registers each in ByKey under "D C". A second
 * pass then resolves links, which may point forward, and sets Next to the following entry.
 */
using Milezo.Core.Trees;

namespace Milezo.Core.Accounting.Image;

/// <summary>Writing and reading the cross matrix image.</summary>
internal static class CrossImage {
    public static void Write(BinaryWriter writer, CrossMatrix cross) {
        var strings = new ImageStringTable();
        var chain = cross.Chain;
        // Reference equality gives two equal-looking entries separate indexes. indexOf[link]
        // throws if a link points to an entry outside the chain.
        var indexOf = new Dictionary<CrossEntry, int>(chain.Count, ReferenceEqualityComparer.Instance);
        for (var index = 0; index < chain.Count; index++) {
            indexOf.Add(chain[index], index);
            strings.Ref(chain[index].D);
            strings.Ref(chain[index].C);
        }

        strings.WriteTo(writer);
        writer.Write(chain.Count);
        foreach (var entry in chain) {
            writer.Write(strings.Ref(entry.D));
            writer.Write(strings.Ref(entry.C));
            writer.Write(entry.Zero);
            writer.Write(entry.Mc);
            writer.Write(entry.MCross);
            writer.Write(entry.LCross);
            for (var month = 0; month <= 12; month++) {
                writer.Write(entry.GetBody(month));
            }

            // Write emits as many slots as Links holds, but Read takes exactly 8, so Links must
            // have 8 slots.
            foreach (var link in entry.Links) {
                writer.Write(link == null ? -1 : indexOf[link]);
            }
        }
    }

    /// <summary>Reads a table image.</summary>
    public static CrossMatrix Read(BinaryReader reader, AccountTree accounts) {
        var strings = ImageStringTable.ReadFrom(reader);
        var cross = new CrossMatrix(accounts);
        var count = reader.ReadInt32();
        var linkIndexes = new int[count][];
        for (var index = 0; index < count; index++) {
            var entry = new CrossEntry(strings[reader.ReadInt32()], strings[reader.ReadInt32()], 0, 0d)
                        {
                            Zero = reader.ReadUInt16(),
                            Mc = reader.ReadInt32(),
                            MCross = reader.ReadDouble(),
                            LCross = reader.ReadDouble()
                        };

            for (var month = 0; month <= 12; month++) {
                entry.SetBody(month, reader.ReadDouble());
            }

            var linkSet = new int[8];
            for (var slot = 0; slot < 8; slot++) {
                linkSet[slot] = reader.ReadInt32();
            }

            linkIndexes[index] = linkSet;
            cross.Chain.Add(entry);
            // Add throws on a duplicate D and C pair.
            cross.ByKey.Add(entry.D + " " + entry.C, entry);
        }

        // Links are resolved only after all entries exist, because a slot may name a later index.
        for (var index = 0; index < count; index++) {
            var entry = cross.Chain[index];
            for (var slot = 0; slot < 8; slot++) {
                if (linkIndexes[index][slot] >= 0) {
                    entry.Links[slot] = cross.Chain[linkIndexes[index][slot]];
                }
            }

            if (index + 1 < count) {
                entry.Next = cross.Chain[index + 1];
            }
        }

        return cross;
    }
}
