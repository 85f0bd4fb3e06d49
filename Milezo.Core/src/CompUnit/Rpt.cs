/*
 * Encrypts and decrypts RPT files with a 30,000-byte key read from an embedded resource. An
 * encrypted file starts with the plain first line and a fixed marker line. Next come four hex
 * digits holding the seed. Then every plain byte, XORed with 123 and a key byte, is written as two
 * uppercase hex digits, low nibble first. Half the seed gives the starting key position, which
 * advances by one per byte and wraps at the key length. A module initializer installs Decrypt as
 * EncryptedForms.Decryptor.
 */
using Milezo.Core;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Milezo.Core.CompUnit
{
public static class RptEnigma
{
    private const byte Cr = (byte)'\r';
    private const byte Lf = (byte)'\n';
    /// <summary>
    /// This is both the key length and half the seed range. A seed in [0, 60000) therefore gives a
    /// start offset in [0, 30000).
    /// </summary>
    private const int KeyPeriod = 30_000;

    /// <summary>
    /// The key loads during type initialization. If LoadKey throws, first use of RptEnigma fails
    /// with a TypeInitializationException.
    /// </summary>
    private static readonly byte[] Key = LoadKey();
    private static readonly byte[] Marker = MilezoEncoding.Cp866.GetBytes("EN.. Зашифровано. Требуется ФБП:Сервер 3.12 или выше.");
    private static ReadOnlySpan<byte> Hex => "0123456789ABCDEF"u8;

    public static bool IsEncrypted(ReadOnlySpan<byte> data) => EncryptedForms.IsEncrypted(data);

    /// <summary>
    /// Two seeds share each key offset because the offset is seed / 2. For example, seeds 300 and
    /// 301 both start at key byte 150.
    /// </summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> plainText) =>
        Encrypt(plainText, RandomNumberGenerator.GetInt32(KeyPeriod * 2));

    internal static byte[] Encrypt(ReadOnlySpan<byte> plainText, int seed)
    {
        if (plainText.IsEmpty)
            throw new InvalidDataException("Пустой RPT-файл шифровать нельзя.");
        if (IsEncrypted(plainText))
            throw new InvalidDataException("RPT-файл уже зашифрован.");
        if (seed is < 0 or >= KeyPeriod * 2)
            throw new ArgumentOutOfRangeException(nameof(seed));

        // Only the first line, without its CR, is copied in the clear. When the input has no LF,
        // the whole input counts as that line.
        int firstLineEnd = plainText.IndexOf(Lf);
        int contentLength = firstLineEnd < 0 ? plainText.Length : firstLineEnd;
        if (contentLength > 0 && plainText[contentLength - 1] == Cr)
            contentLength--;

        // The size is the clear line plus CRLF, the marker plus CRLF, four seed digits, and two
        // hex digits per input byte. For example, the 5-byte input "AB\r\nC" needs 2 + 2 + marker
        // + 2 + 4 + 10 bytes.
        var result = new byte[contentLength + 2 + Marker.Length + 2 + 4 + plainText.Length * 2];
        int offset = 0;
        plainText[..contentLength].CopyTo(result.AsSpan(offset));
        offset += contentLength;
        result[offset++] = Cr;
        result[offset++] = Lf;
        Marker.CopyTo(result, offset);
        offset += Marker.Length;
        result[offset++] = Cr;
        result[offset++] = Lf;

        // The seed is written low nibble first. For example, seed 300 (0x12C) is written as
        // "C210".
        for (int shift = 0; shift < 16; shift += 4)
            result[offset++] = Hex[(seed >> shift) & 15];

        int keyOffset = seed / 2;
        // Every byte is encrypted, including the first line already copied in the clear.
        for (int i = 0; i < plainText.Length; i++)
        {
            byte encrypted = (byte)(plainText[i] ^ 123 ^ Key[keyOffset]);
            result[offset++] = Hex[encrypted & 15];
            result[offset++] = Hex[encrypted >> 4];
            keyOffset = (keyOffset + 1) % Key.Length;
        }

        return result;
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> encryptedText)
    {
        if (!IsEncrypted(encryptedText))
            throw new InvalidDataException("RPT-файл не зашифрован ENIGMA.");

        int firstLineEnd = encryptedText.IndexOf(Lf);
        // The marker line ends at the second LF, and the hex block begins right after it.
        int markerEnd = encryptedText[(firstLineEnd + 1)..].IndexOf(Lf);
        if (markerEnd < 0)
            throw new InvalidDataException("Повреждён заголовок зашифрованного RPT-файла.");

        int hexOffset = firstLineEnd + 1 + markerEnd + 1;
        // The four seed digits are excluded. The remaining digits must come in pairs, one pair per
        // output byte.
        int hexLength = encryptedText.Length - hexOffset - 4;
        if (hexLength < 0 || hexLength % 2 != 0)
            throw new InvalidDataException("Повреждён hex-блок зашифрованного RPT-файла.");

        int seed = 0;
        for (int shift = 0; shift < 16; shift += 4)
            seed |= HexNibble(encryptedText[hexOffset++]) << shift;

        // Four hex digits can encode up to 65535, giving offsets up to 32767. For example, "FFFF"
        // gives 32767, which is at least the key length, so the file is rejected here.
        int keyOffset = seed / 2;
        if (keyOffset >= Key.Length)
            throw new InvalidDataException("Некорректное начальное смещение зашифрованного RPT-файла.");

        var result = new byte[hexLength / 2];
        for (int i = 0; i < result.Length; i++)
        {
            // The pair is read low nibble first, matching Encrypt.
            int value = HexNibble(encryptedText[hexOffset++]) + HexNibble(encryptedText[hexOffset++]) * 16;
            // XOR undoes itself, so applying the same 123 and key byte restores the original byte.
            result[i] = (byte)(value ^ 123 ^ Key[keyOffset]);
            keyOffset = (keyOffset + 1) % Key.Length;
        }

        return result;
    }

    /// <summary>
    /// Only 0–9 and uppercase A–F are accepted, matching the Hex table; lowercase digits throw.
    /// </summary>
    private static int HexNibble(byte c)
    {
        if (c is >= (byte)'0' and <= (byte)'9') return c - (byte)'0';
        if (c is >= (byte)'A' and <= (byte)'F') return c - (byte)'A' + 10;
        throw new InvalidDataException("Hex-блок зашифрованного RPT-файла содержит недопустимый символ.");
    }

    /// <summary>
    /// The resource must hold exactly KeyPeriod bytes. A shorter stream makes ReadExactly throw
    /// EndOfStreamException, and any extra byte triggers the InvalidOperationException below.
    /// </summary>
    private static byte[] LoadKey()
    {
        using var stream = typeof(RptEnigma).Assembly.GetManifestResourceStream(
                               "Milezo.Core.CompUnit.RptEnigma.key")
                           ?? throw new InvalidOperationException("Не найден ресурс RptEnigma.key.");
        var key = new byte[KeyPeriod];
        stream.ReadExactly(key);
        if (stream.ReadByte() != -1)
            throw new InvalidOperationException("Некорректный размер ресурса RptEnigma.key.");
        return key;
    }
}

internal static class RptEnigmaRegistration
{
    /// <summary>
    /// The runtime calls a module initializer once, when the module loads, so Decryptor is set
    /// before other code in the module can run.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        EncryptedForms.Decryptor = data => RptEnigma.Decrypt(data);
    }
}
}
