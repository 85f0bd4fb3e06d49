/*
 * Saves a list of form-body entries to a binary image and reads it back in the same order. Each
 * entry is written as Fn, Line1, Re, Time and Size, then one byte holding the eight dependency
 * flags DepGed through DepDL as bits 0 to 7, then DepML as a separate bool.
 */
using Milezo.Core.Forms;

namespace Milezo.Core.Accounting.Image;

/// <summary>
/// Serialized form-body image.
/// </summary>
internal static class FormBodyImage {
    /// <summary>
    /// Eight dependency bits fill the flag byte, so DepML is written as its own bool.
    /// </summary>
    public static void Write(BinaryWriter writer, List<FormBodyEntry> formBody) {
        writer.Write(formBody.Count);
        foreach (var form in formBody) {
            ImageIo.WriteString(writer, form.Fn);
            ImageIo.WriteString(writer, form.Line1);
            writer.Write(form.Re);
            writer.Write(form.Time);
            writer.Write(form.Size);
            // These bit positions must equal the ones Read tests. For example, an entry with only
            // DepGed and DepDL set gives 1 + 128 = 129.
            byte flags = 0;
            if (form.DepGed) {
                flags |= 1 << 0;
            }

            if (form.DepSed) {
                flags |= 1 << 1;
            }

            if (form.DepCT) {
                flags |= 1 << 2;
            }

            if (form.DepUser) {
                flags |= 1 << 3;
            }

            if (form.DepF) {
                flags |= 1 << 4;
            }

            if (form.DepMF) {
                flags |= 1 << 5;
            }

            if (form.DepDF) {
                flags |= 1 << 6;
            }

            if (form.DepDL) {
                flags |= 1 << 7;
            }

            writer.Write(flags);
            writer.Write(form.DepML);
        }
    }

    public static List<FormBodyEntry> Read(BinaryReader reader) {
        var count = ImageIo.ReadCount(reader, 34);
        var formBody = new List<FormBodyEntry>(count);
        for (var index = 0; index < count; index++) {
            // Fields are read in write order with fixed widths: Re as a double, Time and Size as
            // 64-bit values. The written properties must keep matching types, or the stream falls
            // out of step.
            var form = new FormBodyEntry {
                Fn = ImageIo.ReadString(reader),
                Line1 = ImageIo.ReadString(reader),
                Re = reader.ReadDouble(),
                Time = reader.ReadInt64(),
                Size = reader.ReadInt64()
            };
            var flags = reader.ReadByte();
            form.DepGed = (flags & (1 << 0)) != 0;
            form.DepSed = (flags & (1 << 1)) != 0;
            form.DepCT = (flags & (1 << 2)) != 0;
            form.DepUser = (flags & (1 << 3)) != 0;
            form.DepF = (flags & (1 << 4)) != 0;
            form.DepMF = (flags & (1 << 5)) != 0;
            form.DepDF = (flags & (1 << 6)) != 0;
            form.DepDL = (flags & (1 << 7)) != 0;
            // DepML follows the flag byte because all eight bits are already used.
            form.DepML = reader.ReadBoolean();
            formBody.Add(form);
        }

        return formBody;
    }
}
