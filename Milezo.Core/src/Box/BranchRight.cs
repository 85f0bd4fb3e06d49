namespace Milezo.Core.Box;

/// <summary>
/// Элемент ветви прав RIGHT: три уровня ветви.
/// Образец <c>ALL</c> без прочих уровней — глобальный пропуск.
/// </summary>
public sealed class BranchRight
{
    public BranchRight(string level1, string level2, string level3)
    {
        Level1 = level1;
        Level2 = level2;
        Level3 = level3;
    }

    public string Level1 { get; }

    public string Level2 { get; }

    public string Level3 { get; }

    /// <summary>
    /// Only an exact, case-sensitive "ALL" with both lower levels empty counts; "ALL" with any
    /// further level is an ordinary branch.
    /// </summary>
    public bool IsAll => Level1 == "ALL" && Level2.Length == 0 && Level3.Length == 0;
}
