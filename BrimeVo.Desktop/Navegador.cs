/*
 * Opens a web address with the handler the system has registered for it. When launching fails with
 * a Win32Exception the call returns silently, so callers get no sign that nothing opened.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace BrimeVo.Desktop;

/// <summary>
/// Abre uma página na Internet no navegador por omissão.
/// </summary>
public static class Navegador
{
    public static void Abrir(Uri endereco)
    {
        try
        {
            // Com a flag UseShellExecute a true, o sistema abre o URL com a aplicação registada para o protocolo
            Process.Start(new ProcessStartInfo
            {
                FileName = endereco.ToString(),
                UseShellExecute = true
            });
        }
        catch (Win32Exception)
        {
            // Sem navegador registado — nada a fazer
        }
    }
}
