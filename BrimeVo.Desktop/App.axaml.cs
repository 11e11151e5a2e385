/*
 * Starts the desktop app by hooking a UI-thread error handler that logs through Erros and reports
 * through Erros.Mostrar. It then loads the saved Definicoes into a MainViewModel, routes
 * Erros.Mostrar to that model's Mensagem and opens the main window.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace BrimeVo.Desktop;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Uma exceção no thread da interface mataria a janela; um erro inesperado
        // fica registado e é mostrado ao utilizador
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Erros.Registar("Ecrã", e.Exception);
            // Mostrar stays null outside a classic desktop lifetime, and then only the log entry
            // is written.
            Erros.Mostrar?.Invoke($"Ocorreu um erro inesperado ({e.Exception.GetType().Name}: {e.Exception.Message}). Ficou registado em {Erros.Ficheiro}.");
            e.Handled = true;
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainViewModel(Definicoes.Carregar());
            Erros.Mostrar = m => vm.Mensagem = m;
            desktop.MainWindow = new MainWindow { DataContext = vm };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
