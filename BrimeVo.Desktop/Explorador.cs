/*
 * Opens a folder in the platform's file manager, choosing explorer.exe on Windows, open on macOS
 * and xdg-open otherwise, and silently ignores a launch failure.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace BrimeVo.Desktop;

/// <summary>
/// Abre uma pasta no gestor de ficheiros do sistema. No Windows é
/// o explorador; em macOS o open; em Linux tenta o gestor do ambiente
/// gráfico.
/// </summary>
public static class Explorador
{
    public static void Abrir(string pasta)
    {
        // The folder is created first, so a missing path is made instead of failing to open.
        // ArgumentList passes it as one argument even when it contains spaces.
        Directory.CreateDirectory(pasta);
        var ficheiro = OperatingSystem.IsWindows()
            ? "explorer.exe"
            : OperatingSystem.IsMacOS()
                ? "open"
                : "xdg-open";
        try
        {
            Process.Start(new ProcessStartInfo(ficheiro)
            {
                UseShellExecute = false,
                ArgumentList = { pasta },
            });
        }
        catch (Win32Exception)
        {
            // Sem gestor de ficheiros no sistema — nada a fazer
        }
    }
}
