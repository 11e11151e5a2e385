/*
 * Records interface failures. Registar appends a timestamped entry to a log beside the settings,
 * giving the location, assembly version and full exception text. Mostrar, once a view sets it,
 * shows the user a message.
 */
using System;
using System.IO;

namespace BrimeVo.Desktop;

// Registo de falhas no lado da interface: o utilizador vê uma mensagem e o detalhe fica num
// ficheiro de diagnóstico

public static class Erros
{
    public static string Ficheiro => Path.Combine(Definicoes.Pasta, "erros.log");

    // A visão liga-se quando arranca, as falhas anteriores ficam só no diagnóstico
    public static Action<string>? Mostrar { get; set; }

    public static void Registar(string onde, Exception e)
    {
        try
        {
            Directory.CreateDirectory(Definicoes.Pasta);
            // Um registo sem limite enche o disco num computador usado meses a fio
            var atual = new FileInfo(Ficheiro);
            // Past 1,000,000 bytes the log is renamed to erros.log.antigo, replacing any earlier
            // copy, so at most two log files exist.
            if (atual.Exists && atual.Length > 1_000_000) File.Move(Ficheiro, Ficheiro + ".antigo", overwrite: true);
            File.AppendAllText(Ficheiro,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {onde} · versão {typeof(Erros).Assembly.GetName().Version}{Environment.NewLine}" +
                $"{e}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // Registar falhas falha em silêncio: o erro original é o que importa
        }
    }
}
