/*
 * Tests for BaseRules. They check that a new base's data folder and exchange folder do not overlap
 * the folders of bases already registered, and that ListConflicts reports an overlap on both bases
 * involved. All paths sit under one temp root, and nothing is created on disk.
 */
namespace Milezo.Server.Manager.Tests;

public sealed class BaseRulesTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "bases");

    private static string P(params string[] parts) => Path.Combine([Root, .. parts]);

    /// <summary>
    /// Each base keeps its exchange folder BOX_ inside its own data folder. That layout is allowed,
    /// so only nesting across two different bases counts as a conflict.
    /// </summary>
    private static BaseEntry Base(string name) => new() { Name = name, DataDir = P(name), BoxDir = P(name, "BOX_") };

    [Fact]
    public void ExchangeFolderInsideAnotherBaseIsRefused()
    {
        // The new base B puts its exchange folder inside the data folder of the existing base A,
        // so the check refuses it and names base A.
        var problem = BaseRules.CheckDirs([Base("A")], P("B"), P("A", "IN"));
        Assert.Contains("каталог обмена внутри каталога базы «A»", problem);
    }

    [Fact]
    public void SameDataFolderIsRefusedAndSeparateBasesPass()
    {
        Assert.Contains("тот же каталог базы", BaseRules.CheckDirs([Base("A")], P("A"), P("X")));
        Assert.Null(BaseRules.CheckDirs([Base("A")], P("B"), P("B", "BOX_")));
        // «A2» начинается с «A», но в ней не лежит.
        Assert.Null(BaseRules.CheckDirs([Base("A")], P("A2"), P("A2", "BOX_")));
    }

    [Fact]
    public void ListConflictsMarksBothBasesOfANestedPair()
    {
        var outer = Base("A");
        var inner = new BaseEntry { Name = "B", DataDir = P("A", "B"), BoxDir = P("A", "B", "BOX_") };
        // Base C overlaps nothing, so the map holds exactly two entries, one for each side of the
        // nested pair. The inner base is blamed for where its exchange folder sits, and the outer
        // base is told that the other base's exchange folder lies inside its own folder.
        var conflicts = BaseRules.ListConflicts([outer, inner, Base("C")]);
        Assert.Equal(2, conflicts.Count);
        Assert.Contains("КАТАЛОГ ОБМЕНА ВНУТРИ КАТАЛОГА БАЗЫ «A»", conflicts[inner]);
        Assert.Contains("КАТАЛОГ ОБМЕНА БАЗЫ «B» ВНУТРИ КАТАЛОГА ЭТОЙ БАЗЫ", conflicts[outer]);
    }
}
