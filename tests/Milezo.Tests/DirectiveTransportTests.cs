/*
 * Tests for the simple directives answered through the exchange folder of the example base, and
 * for the parsing beneath them: the request line, the Fscan tokenizer and the rights file. A
 * request is user, password, an empty field and the directive, separated by "·". IVANOV has full
 * rights and PETROV restricted ones.
 */
using Milezo.Core;
using Milezo.Core.Box;
using Milezo.Core.Journal;
using Milezo.Core.Trees;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Простые директивы из файла запроса на базе-примере, и правила, на которых стоит
/// разбор запроса и файла прав.
/// </summary>
public sealed class DirectiveTransportTests : ExampleBase
{
    /// <summary>
    /// Each test gets its own copy of the example base, loaded on the system clock and served
    /// through its exchange folder.
    /// </summary>
    public DirectiveTransportTests() => StartBox(Load(ServerClock.System));

    [Theory]
    [InlineData("IVANOV·1111··I", "YES\r\nПример \r\n")]
    [InlineData("IVANOV·1111··S", "Статистика сеpвеpа\r\n")]
    [InlineData("IVANOV·1111··?", "Сервер базы-примера.\r\n")]
    [InlineData("PETROV·2222··U", "Вы, PETROV, имеете такие пpава:\r\n")]
    [InlineData("IVANOV·1111··U", "* описания в файле _RIGHTS_.MILEZO\r\nIVANOV \r\n")]
    [InlineData("IVANOV·1111··U+", "* описания в файле _RIGHTS_.MILEZO\r\nIVANOV 1111\r\n")]
    [InlineData("IVANOV·1111··U:", "U:\r\nIVANOV\r\nPETROV\r\n\r\n")]
    [InlineData("IVANOV·1111··T", "Виды операций\r\n\u0011Касса\r\n")]
    [InlineData("IVANOV·1111··P -", "Пересчет вЫключен")]
    public void Directive_answers(string request, string start)
    {
        // Only the start of each answer is checked, because the rest depends on base contents and
        // statistics.
        Assert.StartsWith(start, AskBox(request));
    }

    [Fact]
    public void P_bang_marks_update_in_box()
    {
        // "P !" answers with nothing and only leaves the UPTI marker in the exchange folder.
        Assert.Equal("", AskBox("IVANOV·1111··P !"));
        Assert.True(File.Exists(Path.Combine(BoxDir, "UPTI")));
    }

    [Fact]
    public void A_and_K_reach_ACNT_A3P_at_stop()
    {
        Assert.Equal("субсчет 603 создан", AskBox("IVANOV·1111··A ·60·603·ООО Василек·"));
        Assert.Equal("A E: ·601· N2=ООО Ромашка и К", AskBox("IVANOV·1111··A E ·601· N2=·ООО Ромашка и К·"));
        Assert.Equal("субсчет 602 удален", AskBox("IVANOV·1111··K 602"));
        Assert.Equal("E-15: нет пpава U", AskBox("PETROV·2222··K 601"));
        // Changes to subaccounts reach ACNT.A3P only when the stop request is processed, so the
        // file is read back after this call.
        Processor.ProcessBreakRequests(BoxDir);   // остановка сервера

        var saved = AccountTreeLoader.Load(Path.Combine(DataDir, "ACNT.A3P"));
        Assert.Equal("ООО Василек", saved.Find("603")!.Rest.Name2);
        Assert.Equal("ООО Ромашка и К", saved.Find("601")!.Rest.Name2);
        Assert.Null(saved.Find("602"));
    }

    [Fact]
    public void Request_line_splits_on_byte_250_and_expands_escapes()
    {
        // Each "//250//" escape becomes a single byte 250, which is the field separator. The
        // trailing spaces and the CRLF end the first line.
        byte[] raw = Cp866("ivanov//250//Pw//250//x3//250//K 60   \r\nnext");
        var lines = RequestLineReader.ReadLines(new MemoryStream(raw)).ToList();
        var h = RequestHeader.Parse(lines[0]);
        // The user name comes back upper-cased and the directive loses its trailing spaces.
        Assert.Equal(("IVANOV", "Pw", "x3", "K 60"), (h.User, h.Pswd, h.Desire, h.Directive));
        // Once each escape is one byte, the directive's "K" sits at 0-based offset 13, so 14 is
        // its 1-based position.
        Assert.Equal(14, h.ReqAreaI);
        Assert.Equal("next", MilezoEncoding.Cp866.GetString(lines[1]));
    }

    [Fact]
    public void Fscan_branch_marks_are_shared_between_fragments()
    {
        var fs = new Fscan("·A·B· 12");
        var syms = new List<string> { fs.Sym };
        fs.Next(); syms.Add(fs.Sym);
        Assert.Equal(new[] { "·A·", "·B·" }, syms);
    }

    [Fact]
    public void Rights_file_rules()
    {
        // A line at the start of a row names a user and a password, and indented lines give that
        // user's options. With trueMonth 5, "P -2" opens only the last two months, 4 and 5. In the
        // T list "Y`Z" contributes only Y at the first level.
        var t = RightsTable.Load(Cp866("A 1\r\n P -2\r\n T ·X·Y`Z·\r\nB 2\r\n"), trueMonth: 5);
        Assert.Equal(new[] { false, false, false, true, true }, t.Users[0].PeriodMonths![..5]);
        Assert.Equal(new[] { "X", "Y" }, t.Users[0].Branches.Select(b => b.Level1));
        // User names match without regard to case, and 0 means the user is refused.
        Assert.Equal(2, t.Authenticate("b", "2"));
        Assert.Equal(0, t.Authenticate("B", "3"));
        // The file may not begin with an indented line, since that line would have no user.
        Assert.Throws<InvalidDataException>(() => RightsTable.Load(Cp866(" A 1\r\n")));
    }
}
