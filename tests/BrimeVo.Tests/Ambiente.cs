/*
 * What every test shares: one temporary folder for the whole run, with the settings folder
 * (XDG_CONFIG_HOME) and a logging xdg-open inside it, the headless Avalonia application, and the
 * small files the tests need (a spreadsheet, a request package).
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using BrimeVo.Desktop;
using BrimeVo.Processos;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(BrimeVo.Tests.Ambiente))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrimeVo.Tests;

public static class Ambiente
{
    public static readonly string Raiz = Directory.CreateTempSubdirectory("brimevo-testes-").FullName;

    /// <summary>One line per folder or address that the program handed to xdg-open.</summary>
    private static string RegistoAbrir => Path.Combine(Raiz, "xdg-open.log");

    [ModuleInitializer]
    internal static void Preparar()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Raiz, "bin")).FullName;
        var abrir = Path.Combine(bin, "xdg-open");
        File.WriteAllText(abrir, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{RegistoAbrir}'\n");
        File.SetUnixFileMode(abrir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Raiz, "config"));
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Raiz, true);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    public static string PastaNova() => Directory.CreateDirectory(Path.Combine(Raiz, Guid.NewGuid().ToString("N"))).FullName;

    public static Gabinete GabineteNovo(string autor = "Ana") => Gabinete.Abrir(PastaNova(), autor);

    /// <summary>Espera pelo que o xdg-open recebeu e limpa o registo.</summary>
    public static string Aberto()
    {
        for (var n = 0; n < 100 && !File.Exists(RegistoAbrir); n++) Thread.Sleep(50);
        Thread.Sleep(50);
        var linhas = File.ReadAllText(RegistoAbrir).Trim();
        File.Delete(RegistoAbrir);
        return linhas;
    }

    /// <summary>Um .xlsx mínimo: a primeira linha são os títulos; cada célula em texto inline.</summary>
    public static string Xlsx(string nome, params string[][] linhas)
    {
        var folha = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        for (var l = 0; l < linhas.Length; l++)
        {
            folha.Append($"<row r=\"{l + 1}\">");
            for (var c = 0; c < linhas[l].Length; c++)
                if (linhas[l][c].Length > 0)
                    folha.Append($"<c r=\"{(char)('A' + c)}{l + 1}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(linhas[l][c])}</t></is></c>");
            folha.Append("</row>");
        }
        return Zip(nome, ("xl/worksheets/sheet1.xml", folha.Append("</sheetData></worksheet>").ToString()));
    }

    public static string Zip(string nome, params (string Entrada, string Texto)[] entradas)
    {
        var caminho = Path.Combine(PastaNova(), nome);
        using var zip = ZipFile.Open(caminho, ZipArchiveMode.Create);
        foreach (var (entrada, texto) in entradas)
        {
            using var s = new StreamWriter(zip.CreateEntry(entrada).Open());
            s.Write(texto);
        }
        return caminho;
    }

    /// <summary>Um Pedido de Processo com uma operação "processo" e os documentos dados.</summary>
    public static string Pedido(string id, string designacao, params string[] documentos)
    {
        var dados = System.Text.Json.JsonSerializer.Serialize(new
        {
            campos = new Dictionary<string, string> { ["designacao"] = designacao, ["ref_projetista"] = "P-77" },
            recipientes = new[] { new { tipologia = "Superficial", quantidade = 1, capacidadeM3 = 2.45 } },
        });
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            formato = "norderio-pedido", versao = 1, pedido = 7,
            operacoes = new[] { new OperacaoSync("u1", "processo", id, dados, "Plataforma", "2026-12-01 10:00:00") },
        });
        return Zip("pedido.zip", [(PacotePedido.FicheiroDados, json), .. documentos.Select(d => ("documentos/" + d, "conteúdo de " + d))]);
    }
}
