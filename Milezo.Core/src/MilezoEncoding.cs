using System.Text;

namespace Milezo.Core;

/// <summary>
/// Кодировки обмена: файлы базы, запросы и ответы клиентов идут в CP866.
/// </summary>
public static class MilezoEncoding
{
    static MilezoEncoding()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp866 = Encoding.GetEncoding(866);
        Win1251 = Encoding.GetEncoding(1251);
    }

    /// <summary>Кодовая страница 866 (поставщик кодовых страниц регистрируется при первом обращении).</summary>
    public static Encoding Cp866 { get; }

    /// <summary>Кодовая страница 1251 (для функций [WIN] и [DOS]).</summary>
    public static Encoding Win1251 { get; }
}
