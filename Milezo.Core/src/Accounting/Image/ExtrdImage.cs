using Milezo.Core.Forms;

namespace Milezo.Core.Accounting.Image;

/// <summary>
/// Serialized external database index image.
/// </summary>
internal static class ExtrdImage {
    /// <summary>
    /// FileSize is written first; Read takes it back as the load parameter.
    /// </summary>
    public static void Write(BinaryWriter writer, ExtrdRuntime extrd) {
        var entries = new List<(string Name, long Size, string? Path)>();
        entries.AddRange(extrd.DumpIndex());
        writer.Write(extrd.FileSize);
        writer.Write(entries.Count);
        foreach (var (name, size, path) in entries) {
            ImageIo.WriteString(writer, name);
            writer.Write(size);
            writer.Write(path != null);
            if (path != null) {
                ImageIo.WriteString(writer, path);
            }
        }
    }

    public static ExtrdRuntime Read(BinaryReader reader, string workDirName) {
        var loadParameter = reader.ReadInt64();
        var count = reader.ReadInt32();
        var entries = new List<(string Name, long Size, string Path)>(count);
        for (var index = 0; index < count; index++) {
            var name = ImageIo.ReadString(reader);
            var size = reader.ReadInt64();
            // A path flag of false restores a null path.
            var path = reader.ReadBoolean() ? ImageIo.ReadString(reader) : null;
            entries.Add((name, size, path));
        }

        return ExtrdRuntime.RestoreFromImage(workDirName, loadParameter, entries);
    }
}
