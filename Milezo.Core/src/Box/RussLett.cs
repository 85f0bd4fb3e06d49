using System.Text;

namespace Milezo.Core.Box;

/// <summary>
/// Перекодировка русских букв между DOS (866) и Windows (1251) для функций [WIN] и [DOS]:
/// строка сервера пишется в 866, поэтому [WIN] даёт знаки, чьи байты в 866 равны байтам 1251.
/// </summary>
public static class RussLett
{
    private static Encoding Win => MilezoEncoding.Win1251;

    /// <summary>Из DOS в Windows.</summary>
    public static string Siw(string s) => MilezoEncoding.Cp866.GetString(Win.GetBytes(s));

    /// <summary>Из Windows в DOS.</summary>
    public static string Swi(string s) => Win.GetString(MilezoEncoding.Cp866.GetBytes(s));
}
