/*
 * Previews the rows of a spreadsheet of cases and then imports them under one contracting entity.
 * The constructor suggests the entity from the file name. It then reads the file once through
 * ImportacaoExcel.Ler, passing that entity and the Gabinete, and builds a summary of new, existing
 * and class-mismatched rows. Aplicar writes the current entity onto every row, hands the list to
 * ImportacaoExcel.Aplicar and records the imported count. LinhaImportacaoVm wraps each row with
 * display text for the preview.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

/// <summary>Importações de Excel, com pré-visualização.</summary>
public partial class ImportacaoViewModel : ObservableObject
{
    private readonly Gabinete _g;
    private readonly string _ficheiro;

    [ObservableProperty] private string _entidadeAdjudicante = "";
    [ObservableProperty] private string _resumo = "";

    public string Resultado { get; private set; } = "";
    public List<LinhaImportada> Linhas { get; private set; } = new();

    public ImportacaoViewModel(Gabinete g, string ficheiro)
    {
        _g = g; _ficheiro = ficheiro;
        // This must run before Ler, because the suggested entity is passed into the read.
        EntidadeAdjudicante = Sugestao(System.IO.Path.GetFileNameWithoutExtension(ficheiro));
        Ler();
    }

    /// <summary>Sugere a entidade a partir do nome do ficheiro.</summary>
    public static string Sugestao(string nome)
    {
        string s = nome.Replace('_', ' ').Trim();
        // "Processos " is ten characters long, so "Processos_Obra_X" becomes "Obra X". A name
        // without the trailing space is kept whole.
        if (s.StartsWith("Processos ", System.StringComparison.OrdinalIgnoreCase)) s = s.Substring(10);
        return s.Trim();
    }

    public string Ficheiro => System.IO.Path.GetFileName(_ficheiro);

    public IEnumerable<LinhaImportacaoVm> Itens => Linhas.Select(l => new LinhaImportacaoVm(l));

    /// <summary>Lê o ficheiro e mostra a pré-visualização.</summary>
    private void Ler()
    {
        Linhas = ImportacaoExcel.Ler(_ficheiro, EntidadeAdjudicante, _g);
        // The new and existing counts always add up to all rows. Mismatched rows are counted
        // across both groups.
        int novas = Linhas.Count(l => !l.JaExiste), dup = Linhas.Count(l => l.JaExiste), div = Linhas.Count(l => l.Processo.ClasseDiverge);
        Resumo = $"{Linhas.Count} linhas · {novas} novas · {dup} já existem · {div} com a Classe a não bater certo";
        // Itens is computed from Linhas, so the view must be notified after Linhas is replaced.
        OnPropertyChanged(nameof(Itens));
    }

    /// <summary>Aplica a Entidade Adjudicante às linhas e importa-as.</summary>
    public void Aplicar()
    {
        foreach (var r in Linhas)
            r.Processo.EntidadeAdjudicante = string.IsNullOrWhiteSpace(EntidadeAdjudicante) ? null : EntidadeAdjudicante.Trim();
        int n = ImportacaoExcel.Aplicar(_g, Linhas);
        Resultado = $"Importados {n} processos de {Ficheiro}; {Linhas.Count(l => l.JaExiste)} já existiam.";
    }
}

/// <summary>Uma linha importada, para a pré-visualização.</summary>
public sealed class LinhaImportacaoVm
{
    private LinhaImportada _linha;
    public LinhaImportacaoVm(LinhaImportada l) { _linha = l; }
    public string Titulo => $"L{_linha.Linha} · {_linha.Processo.RefProjetista} · {_linha.Processo.Designacao}";
    /// <summary>
    /// A missing written or calculated class is shown as a dash.
    /// </summary>
    public string Classe => "escrita " + (_linha.Processo.ClasseEscrita ?? "—") + " · calculada " + (_linha.Processo.Classe?.ToString() ?? "—");
    public string Avisos => string.Join("  ·  ", _linha.Avisos);
    public bool Diverge => _linha.Processo.ClasseDiverge;
    public bool JaExiste => _linha.JaExiste;
    public string Estado => _linha.JaExiste ? "já existe" : "nova";
}
