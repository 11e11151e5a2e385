/*
 * Keeps the author name and office-folder path as indented JSON in the user's application-data
 * folder. Carregar reads them at startup and falls back to defaults when the file is missing,
 * unreadable or malformed. Guardar writes them back and only logs disk failures. Erros keeps its
 * log in the same Pasta folder.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrimeVo.Desktop;

// Dados de identificação e do gabinete guardados para as sessões seguintes

public sealed class Definicoes
{
    public string? PastaGabinete { get; set; }
    /// <summary>
    /// Deserialization keeps this login-name default when the JSON has no Autor property.
    /// </summary>
    public string Autor { get; set; } = Environment.UserName;

    public static string Pasta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "VALRIDORProcessos");
    private static string Ficheiro => Path.Combine(Pasta, "definicoes.json");

    public static Definicoes Carregar()
    {
        try
        {
            // A file holding a literal JSON null also yields a fresh default instance.
            return File.Exists(Ficheiro)
                ? JsonSerializer.Deserialize<Definicoes>(File.ReadAllText(Ficheiro)) ?? new Definicoes()
                : new Definicoes();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Definicoes();
        }
    }

    public void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Pasta);
            File.WriteAllText(Ficheiro, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Guardar em disco é apenas uma conveniência, não justifica um aviso de erro
            Erros.Registar("Guardar definições", ex);
        }
    }
}
