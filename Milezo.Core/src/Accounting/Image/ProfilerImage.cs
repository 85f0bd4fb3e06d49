/*
 * Serializes a ServerProfilerSnapshot to a binary image and reads it back. Write and Read must
 * keep exactly the same field order, because the stream carries no field tags. A leading boolean
 * marks whether a snapshot is present at all, so null round-trips as a single false value. Fixed
 * tables are stored as a length followed by int64 elements. Each dictionary is stored as a count
 * followed by its entries. Read rejects table lengths that differ from the ones it expects.
 */
using Milezo.Core.CompUnit;

namespace Milezo.Core.Accounting.Image
{
internal static class ProfilerImage
{
    public static void Write(BinaryWriter writer, ServerProfilerSnapshot? snapshot)
    {
        writer.Write(snapshot is not null);
        if (snapshot is null)
            return;

        // The four scalar int64 values go first, in the same order Read assigns them in its object
        // initializer.
        writer.Write(snapshot.UserAreaTicks);
        writer.Write(snapshot.UserAreaBegin);
        writer.Write(snapshot.UserAreaEnd);
        writer.Write(snapshot.BalanceOperationCount);
        // Array lengths are written as stored, but Read demands 256, 256 and 12 for these three
        // tables. A snapshot holding other lengths therefore produces an image that Read rejects.
        WriteArray(writer, snapshot.CommandCounts);
        WriteArray(writer, snapshot.FunctionCounts);
        WriteArray(writer, snapshot.BalanceTicks);

        // Each dictionary is written as its Count and then name/value pairs in enumeration order.
        // Dictionary keys are unique, so Read's indexer assignments rebuild the same set.
        writer.Write(snapshot.ProgramRuns.Count);
        foreach (var (name, count) in snapshot.ProgramRuns)
        {
            ImageIo.WriteString(writer, name);
            writer.Write(count);
        }

        writer.Write(snapshot.CoefficientTotals.Count);
        foreach (var (name, ticks) in snapshot.CoefficientTotals)
        {
            ImageIo.WriteString(writer, name);
            writer.Write(ticks);
        }

        writer.Write(snapshot.CoefficientLibraryTotals.Count);
        foreach (var (name, ticks) in snapshot.CoefficientLibraryTotals)
        {
            ImageIo.WriteString(writer, name);
            writer.Write(ticks);
        }

        writer.Write(snapshot.ProgramTicks.Count);
        // ProgramTicks is keyed by a (name, isConstant) pair. Both key parts precede the
        // variable-length tick array, and Read consumes them in that order.
        foreach (var ((name, isConstant), ticks) in snapshot.ProgramTicks)
        {
            ImageIo.WriteString(writer, name);
            writer.Write(isConstant);
            WriteArray(writer, ticks);
        }

        writer.Write(snapshot.ProgramCoefficientTicks.Count);
        foreach (var ((name, isConstant), ticks) in snapshot.ProgramCoefficientTicks)
        {
            ImageIo.WriteString(writer, name);
            writer.Write(isConstant);
            WriteArray(writer, ticks);
        }

        // This table is written last and carries no fixed length. Read accepts whatever length it
        // finds.
        WriteArray(writer, snapshot.LibraryCoefficientTicks);
    }

    public static ServerProfilerSnapshot? Read(BinaryReader reader)
    {
        // False means Write received null, and nothing else belongs to this snapshot.
        if (!reader.ReadBoolean())
            return null;

        // Object initializer members are evaluated in written order, so these reads consume the
        // stream in exactly the order Write produced it.
        var snapshot = new ServerProfilerSnapshot
        {
            UserAreaTicks = reader.ReadInt64(),
            UserAreaBegin = reader.ReadInt64(),
            UserAreaEnd = reader.ReadInt64(),
            BalanceOperationCount = reader.ReadInt64(),
            CommandCounts = ReadArray(reader, 256),
            FunctionCounts = ReadArray(reader, 256),
            BalanceTicks = ReadArray(reader, 12)
        };

        // Entries are assigned through the indexer, so a name repeated in a damaged image
        // overwrites the earlier value instead of throwing.
        int runCount = ImageIo.ReadCount(reader, 8);
        for (int i = 0; i < runCount; ++i)
            snapshot.ProgramRuns[ImageIo.ReadString(reader)] = reader.ReadInt64();

        int coefficientTotalCount = ImageIo.ReadCount(reader, 8);
        for (int i = 0; i < coefficientTotalCount; ++i)
            snapshot.CoefficientTotals[ImageIo.ReadString(reader)] = reader.ReadInt64();

        int libraryTotalCount = ImageIo.ReadCount(reader, 8);
        for (int i = 0; i < libraryTotalCount; ++i)
            snapshot.CoefficientLibraryTotals[ImageIo.ReadString(reader)] = reader.ReadInt64();

        int ticksCount = ImageIo.ReadCount(reader, 9);
        for (int i = 0; i < ticksCount; ++i)
        {
            string name = ImageIo.ReadString(reader);
            bool isConstant = reader.ReadBoolean();
            snapshot.ProgramTicks[(name, isConstant)] = ReadArray(reader);
        }

        int coefficientCount = ImageIo.ReadCount(reader, 9);
        for (int i = 0; i < coefficientCount; ++i)
        {
            string name = ImageIo.ReadString(reader);
            bool isConstant = reader.ReadBoolean();
            snapshot.ProgramCoefficientTicks[(name, isConstant)] = ReadArray(reader);
        }

        snapshot.LibraryCoefficientTicks = ReadArray(reader);
        return snapshot;
    }

    private static void WriteArray(BinaryWriter writer, long[] values)
    {
        writer.Write(values.Length);
        foreach (long value in values)
            writer.Write(value);
    }

    /// <summary>
    /// When expectedLength is given, a mismatch throws InvalidDataException before any element is
    /// read. With null, any length is accepted. For example, a CommandCounts table stored with 255
    /// entries fails here.
    /// </summary>
    private static long[] ReadArray(BinaryReader reader, int? expectedLength = null)
    {
        int length = ImageIo.ReadCount(reader, 8);
        if (expectedLength is not null && length != expectedLength.Value)
            throw new InvalidDataException("Образ базы повреждён: неверная длина таблицы профиля.");

        // A length of zero yields an empty array and reads no elements.
        var values = new long[length];
        for (int i = 0; i < values.Length; ++i)
            values[i] = reader.ReadInt64();
        return values;
    }
}
}
