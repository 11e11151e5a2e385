/*
 * Starts the desktop app and sends unhandled failures, from startup, the UI thread or background
 * tasks, to Erros.Registar.
 */
using System;
using Avalonia;

namespace BrimeVo.Desktop;

static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Only exceptions that reach the process boundary arrive here; non-Exception objects are
        // not logged.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Erros.Registar("Erro fatal", ex);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Erros.Registar("Tarefa em segundo plano", e.Exception);
            // Marking it observed stops the runtime from escalating the lost task exception after
            // it is logged.
            e.SetObserved();
        };

        try
        {
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Arrancar falhou. O stack trace vai para o log —
            // sem ele, corrigir é cego.
            Erros.Registar("Arranque", ex);
            // Rethrowing after logging keeps the startup failure fatal.
            throw;
        }
    }
}
