/*
 * Tests for ServiceBatch. They check which bases a bulk start or stop skips, whether the skip is
 * reported or silent, and that one failing base neither stops the others nor is lost from the
 * summary.
 */
namespace Milezo.Server.Manager.Tests;

public sealed class ServiceBatchTests
{
    [Fact]
    public void StartAllSkipsCrashedServersAndQuietlyThoseWithoutService()
    {
        // When the second flag is false, a crashed server is not a reason to skip.
        Assert.Equal((null, false), ServiceBatch.SkipReason(ServiceOp.Start, false, true, false, crashed: true));
        var (reason, quiet) = ServiceBatch.SkipReason(ServiceOp.Start, true, true, false, crashed: true);
        Assert.Contains("упал", reason);
        Assert.False(quiet);
        // A stop for a base whose service is not installed is silent only when the second flag is
        // true.
        Assert.True(ServiceBatch.SkipReason(ServiceOp.Stop, true, installed: false, false, false).Quiet);
        Assert.False(ServiceBatch.SkipReason(ServiceOp.Stop, false, installed: false, false, false).Quiet);
        Assert.NotNull(ServiceBatch.SkipReason(ServiceOp.Stop, false, true, duplicateName: true, false).Reason);
    }

    [Fact]
    public async Task AFailingBaseIsReportedAndTheOthersStillRun()
    {
        var a = new BaseEntry { Name = "A" };
        var b = new BaseEntry { Name = "B" };
        // The action for A throws, and the exception becomes that base's result rather than ending
        // the batch.
        var results = await ServiceBatch.RunAsync([a, b],
            e => e == a ? throw new InvalidOperationException("служба не отвечает") : "запущена", 3);
        var (title, message) = ServiceBatch.Summary(ServiceOp.Start, results);
        Assert.Equal("Запуск серверов: выполнено 1 из 2", title);
        // Lines follow the input order and are joined with CRLF, and a failed base shows "НЕ
        // ВЫПОЛНЕНО" before the exception message. The title counts only the successful bases, 1
        // of 2.
        Assert.Equal("A: НЕ ВЫПОЛНЕНО — служба не отвечает\r\nB: запущена", message);
    }
}
