namespace Milezo.Core;

/// <summary>
/// Поиск файлов базы по маске так, как его делает Windows: та же маска (Win32), те же атрибуты,
/// и без учёта регистра букв на любой системе (файлы базы бывают записаны в любом регистре).
/// </summary>
internal static class FileMasks
{
    public static readonly EnumerationOptions AnyCase = new()
    {
        MatchCasing = MatchCasing.CaseInsensitive,
        MatchType = MatchType.Win32,
        AttributesToSkip = 0,
    };
}
