/*
 * Saves an extra-value store to a binary image and rebuilds it from one. Write first walks every
 * entry to register its key and all value strings in one table, and writes that table. It then
 * writes each entry as a key reference, its Order, its Single value and an optional 13-slot month
 * array of value lists. Read consumes the same sequence, rebuilding entries and interning
 * non-empty strings into the new store. It then sets the store's order counter past the largest
 * restored Order.
 */
using Milezo.Core.Trees;

namespace Milezo.Core.Accounting.Image;

/// <summary>
/// Serialized extra-value store image.
/// </summary>
internal static class ExtraImage {
    /// <summary>
    /// Every string goes into the table before it is written, so the table precedes the entries.
    /// </summary>
    public static void Write(BinaryWriter writer, ExtraStore extra) {
        var strings = new ImageStringTable();

        // This pass must register every string that WriteValue later references, because the table
        // has already been written by the time the entries go out.
        void CollectValueStrings(ImageStringTable strings, ExtraStore.YearEntry entry) {
            strings.Ref(entry.Single.S);
            if (entry.Months == null) {
                return;
            }

            // Each year holds 13 month slots (0..12), and a null slot is written as -1.
            for (var month = 0; month <= 12; month++) {
                var list = entry.Months[month];
                if (list == null) {
                    continue;
                }

                foreach (var value in list) {
                    strings.Ref(value.S);
                }
            }
        }

        foreach (var (key, entry) in extra.Entries) {
            strings.Ref(key);
            CollectValueStrings(strings, entry);
        }

        strings.WriteTo(writer);
        writer.Write(extra.Entries.Count);
        foreach (var (key, entry) in extra.Entries) {
            writer.Write(strings.Ref(key));
            writer.Write(entry.Order);
            WriteValue(writer, strings, entry.Single);
            // A bool comes before the month array, so Read knows whether to expect 13 slot counts
            // or none at all.
            writer.Write(entry.Months != null);
            if (entry.Months != null) {
                for (var month = 0; month <= 12; month++) {
                    var list = entry.Months[month];
                    // A zero-length list writes 0 and reads back as an empty array, which stays
                    // distinct from a null slot written as -1.
                    writer.Write(list != null ? list.Length : -1);
                    if (list != null) {
                        foreach (var value in list) {
                            WriteValue(writer, strings, value);
                        }
                    }
                }
            }
        }

        void WriteValue(System.IO.BinaryWriter output, ImageStringTable strings, ExtraStore.ValueEntry value) {
            output.Write(value.D);
            output.Write(value.N);
            // -2 marks a null string. Ref gives -1 for an empty one, which reads back as "", so
            // null and empty stay distinct.
            output.Write(value.S == null ? -2 : strings.Ref(value.S));
        }
    }

    public static ExtraStore Read(BinaryReader reader) {
        var strings = ImageStringTable.ReadFrom(reader);
        var extra = new ExtraStore();
        var count = reader.ReadInt32();
        // Tracks the largest Order seen. For example, Orders 3, 7 and 5 leave maxOrder at 7, so
        // the counter becomes 8.
        var maxOrder = -1;
        for (var index = 0; index < count; index++) {
            var key = strings[reader.ReadInt32()];
            var entry = new ExtraStore.YearEntry { Order = reader.ReadInt32() };
            if (entry.Order > maxOrder) {
                maxOrder = entry.Order;
            }

            entry.Single = ReadValue(reader, strings, extra);
            if (reader.ReadBoolean()) {
                // Slots whose count is negative stay null, which keeps the null and non-null
                // pattern of the written months.
                var months = new ExtraStore.ValueEntry[13][];
                for (var month = 0; month <= 12; month++) {
                    var listCount = reader.ReadInt32();
                    if (listCount < 0) {
                        continue;
                    }

                    var items = new ExtraStore.ValueEntry[listCount];
                    for (var item = 0; item < listCount; item++) {
                        items[item] = ReadValue(reader, strings, extra);
                    }

                    months[month] = items;
                }

                entry.Months = months;
            }

            extra.Entries.Add(key, entry);
        }

        // New entries continue after the highest restored Order; with no entries the counter
        // starts at 0.
        extra.OrderCounter = maxOrder + 1;
        return extra;
    }

    private static ExtraStore.ValueEntry ReadValue(
        BinaryReader reader, ImageStringTable strings, ExtraStore extra) {
        var day = reader.ReadInt32();
        var number = reader.ReadDouble();
        var textReference = reader.ReadInt32();
        // -1 becomes "" directly, with no table lookup or interning. Only non-negative indexes go
        // through InternForImage.
        var text = textReference == -2 ? null :
            textReference == -1 ? "" : extra.InternForImage(strings[textReference]);
        return new ExtraStore.ValueEntry { D = day, N = number, S = text };
    }
}
