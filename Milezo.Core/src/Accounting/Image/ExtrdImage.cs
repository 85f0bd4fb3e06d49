using Milezo.Core.Forms;

namespace Milezo.Core.Accounting.Image;

/// <summary>
/// Serialized index image of the EXTRD.DAT value file.
/// </summary>
internal static class ExtrdImage {
    /// <summary>
    /// FileSize is written first; Read takes it back as the restored file size.
    /// </summary>
    public static void Write(BinaryWriter writer, ExtrdRuntime extrd) {
        var entries = new List<(string Ind, long Index, string? Data)>();
        entries.AddRange(extrd.DumpIndex());
        writer.Write(extrd.FileSize);
        writer.Write(entries.Count);
        foreach (var (ind, recordIndex, data) in entries) {
            ImageIo.WriteString(writer, ind);
            writer.Write(recordIndex);
            writer.Write(data != null);
            if (data != null) {
                ImageIo.WriteString(writer, data);
            }
        }
    }

    public static ExtrdRuntime Read(BinaryReader reader, string workDirName) {
        var fileSize = reader.ReadInt64();
        var count = reader.ReadInt32();
        var entries = new List<(string Ind, long Index, string? Data)>(count);
        for (var index = 0; index < count; index++) {
            var ind = ImageIo.ReadString(reader);
            var recordIndex = reader.ReadInt64();
            // A data flag of false restores null data.
            var data = reader.ReadBoolean() ? ImageIo.ReadString(reader) : null;
            entries.Add((ind, recordIndex, data));
        }

        return ExtrdRuntime.RestoreFromImage(workDirName, fileSize, entries);
    }
}
