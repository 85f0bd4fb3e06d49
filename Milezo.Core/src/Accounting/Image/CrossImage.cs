using Milezo.Core.Trees;

namespace Milezo.Core.Accounting.Image;

/// <summary>Writing and reading the cross-code table image.</summary>
internal static class CrossImage {
    /// <summary>
    /// Layout: string table, entry count, then per entry its fields, 13 body values (0..12) and one
    /// index per Links slot, with -1 for an empty slot.
    /// </summary>
    public static void Write(BinaryWriter writer, CrossMatrix cross) {
        var strings = new ImageStringTable();
        var chain = cross.Chain;
        // Links are mapped by reference identity so that each slot is written as an index into
        // Chain.
        var indexOf = new Dictionary<CrossEntry, int>(chain.Count, ReferenceEqualityComparer.Instance);
        for (var index = 0; index < chain.Count; index++) {
            indexOf.Add(chain[index], index);
            strings.Ref(chain[index].D);
            strings.Ref(chain[index].C);
        }

        strings.WriteTo(writer);
        writer.Write(chain.Count);
        foreach (var link in chain) {
            writer.Write(strings.Ref(link.D));
            writer.Write(strings.Ref(link.C));
            writer.Write(link.Zero);
            writer.Write(link.Mc);
            writer.Write(link.MCross);
            writer.Write(link.LCross);
            for (var body = 0; body <= 12; body++) {
                writer.Write(link.GetBody(body));
            }

            foreach (var next in link.Links) {
                writer.Write(next == null ? -1 : indexOf[next]);
            }
        }
    }

    /// <summary>Reads a table image.</summary>
    public static CrossMatrix Read(BinaryReader reader, AccountTree accounts) {
        var strings = ImageStringTable.ReadFrom(reader);
        var cross = new CrossMatrix(accounts);
        var count = reader.ReadInt32();
        // Links may point forward, so indexes are held until every entry exists and are resolved
        // in a second pass.
        var inlinks = new int[count][];
        for (var index = 0; index < count; index++) {
            var link = new CrossEntry(strings[reader.ReadInt32()], strings[reader.ReadInt32()], 0, 0d)
                        {
                            Zero = reader.ReadUInt16(),
                            Mc = reader.ReadInt32(),
                            MCross = reader.ReadDouble(),
                            LCross = reader.ReadDouble()
                        };

            for (var body = 0; body <= 12; body++) {
                link.SetBody(body, reader.ReadDouble());
            }

            // Eight slots are assumed here; this must equal the number of Links written per entry.
            var linkSet = new int[8];
            for (var slot = 0; slot < 8; slot++) {
                linkSet[slot] = reader.ReadInt32();
            }

            inlinks[index] = linkSet;
            cross.Chain.Add(link);
            cross.ByKey.Add(link.D + " " + link.C, link);
        }

        for (var index = 0; index < count; index++) {
            var link = cross.Chain[index];
            for (var slot = 0; slot < 8; slot++) {
                if (inlinks[index][slot] >= 0) {
                    link.Links[slot] = cross.Chain[inlinks[index][slot]];
                }
            }

            // Next is rebuilt from Chain order, with the last entry getting no Next.
            if (index + 1 < count) {
                link.Next = cross.Chain[index + 1];
            }
        }

        return cross;
    }
}
