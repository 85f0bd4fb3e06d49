namespace Milezo.Server.Manager;

/// <summary>
/// Точка входа менеджера: главное окно и перехват непредвиденных исключений
/// (окно, фоновые потоки, задачи) — в журнал менеджера и оповещение, без завершения процесса.
/// </summary>
internal static class Program
{
    /// <summary>Общий приёмник непредвиденных ошибок; оповещение (Notify) назначает MainForm.</summary>
    public static UnexpectedErrorReporter Errors { get; } = new(ManagerLog.Write);

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Errors.Report(e.Exception, "окно менеджера");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Errors.Report(ex, "фоновый поток");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Errors.Report(e.Exception.GetBaseException(), "фоновая задача");
            e.SetObserved();
        };
        Application.Run(new MainForm());
    }
}
