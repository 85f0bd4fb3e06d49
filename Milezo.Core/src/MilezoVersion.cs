/*
 * Fixed product and operating-system strings, and VersionAnswer, which joins both into one reply
 * text.
 */
namespace Milezo.Core;

public static class MilezoVersion {
    public const string ProductLine = "\"Финансы без проблем\" V01.02 BelreLin";
    public const string OsName = "Windows 8.1,10,11,Server 2012+";
    public const string VersionAnswer = "\"Финансы без проблем\" V01.02 BelreLin. Для Windows 8.1,10,11,Server 2012+";
}
