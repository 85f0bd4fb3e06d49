using System;

namespace Milezo.Core.CompUnit;

/// <summary>Распознавание и расшифровка зашифрованных форм через <see cref="Decryptor"/>.</summary>
public static class EncryptedForms
{
    private const byte Lf = 10;

    /// <summary>Расшифровщик форм; задаётся извне. Без него зашифрованная форма не загружается.</summary>
    public static Func<byte[], byte[]>? Decryptor { get; set; }

    /// <summary>
    /// An encrypted form is recognised when the line after the first LF starts with "EN..". With no
    /// LF, or fewer than four bytes after it, the data counts as plain.
    /// </summary>
    public static bool IsEncrypted(ReadOnlySpan<byte> data)
    {
        var i = data.IndexOf(Lf);
        if (i < 0) return false;
        var after = data.Slice(i + 1);
        return after.Length >= 4 && after[0] == (byte)'E' && after[1] == (byte)'N' && after[2] == (byte)'.' && after[3] == (byte)'.';
    }

    internal static byte[] Decrypt(byte[] data)
    {
        // With no decryptor set, this throws instead of handing back the undecrypted bytes.
        if (Decryptor == null) throw new System.IO.InvalidDataException("Форма зашифрована (ENIGMA): расшифровка недоступна.");
        return Decryptor(data);
    }
}
