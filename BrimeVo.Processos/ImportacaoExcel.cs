/*
 * Reads an office spreadsheet of cases into previewable lines and then creates the new ones. Ler
 * takes the first sheet through LeitorXlsx; its first row holds the column titles, matched to the
 * labels that Gabinete.CamposSync gives the fields (ignoring case, accents and surrounding blanks),
 * plus one group of containers per row. Every later row with a designation becomes one line, with
 * a short warning for each value that could not be used. Aplicar creates, through Gabinete.Criar,
 * the lines whose ref.ª the office does not hold yet.
 */
using System.Globalization;
using System.Text;
using BrimeVo.Core.Models.Licenciamento;
using BrimeVo.Core.Services.Licenciamento;

namespace BrimeVo.Processos;

/// <summary>Uma linha da folha, já lida como processo, com o que não se pôde aproveitar.</summary>
public sealed record LinhaImportada(int Linha, Processo Processo, List<string> Avisos, bool JaExiste);

/// <summary>A importação do Excel de processos do gabinete.</summary>
public static class ImportacaoExcel
{
    /// <summary>As colunas da folha que passam para o processo, com os rótulos que o gabinete lhes dá.</summary>
    private static readonly string[] Colunas =
    [
        "ref_projetista", "ref_adjudicante", "designacao", "tipo", "morada", "concelho", "espaco",
        "entidade_licenciadora", "classe_escrita", "estado", "responsavel", "contactos",
    ];

    public static List<LinhaImportada> Ler(string caminho, string? entidadeAdjudicante, Gabinete g)
    {
        var folha = LeitorXlsx.Ler(caminho);
        var titulos = (folha.FirstOrDefault() ?? []).Select(Chave).ToList();
        if (!titulos.Contains("designacao"))
            throw new InvalidDataException("A primeira linha da folha não tem a coluna «Designação».");

        var linhas = new List<LinhaImportada>();
        for (var n = 1; n < folha.Count; n++)
        {
            var celulas = folha[n];
            string? Valor(string chave)
            {
                var i = titulos.IndexOf(chave);
                return i >= 0 && i < celulas.Length && !string.IsNullOrWhiteSpace(celulas[i]) ? celulas[i].Trim() : null;
            }
            if (Valor("designacao") is not { } designacao) continue;

            var avisos = new List<string>();
            var p = new Processo
            {
                RefProjetista = Valor("ref_projetista"),
                RefAdjudicante = Valor("ref_adjudicante"),
                EntidadeAdjudicante = entidadeAdjudicante,
                Designacao = designacao,
                Tipo = Valor("tipo"),
                Morada = Valor("morada"),
                Concelho = Valor("concelho"),
                Espaco = Normal(Valor("espaco") ?? "") == "publico" ? "Publico" : "Privado",
                EntidadeLicenciadora = Valor("entidade_licenciadora"),
                ClasseEscrita = Valor("classe_escrita"),
                Responsavel = Valor("responsavel"),
                Contactos = Valor("contactos"),
                Origem = $"{Path.GetFileName(caminho)}, linha {n + 1}",
            };
            if (Valor("estado") is { } estado)
            {
                var e = PorNome<EstadoProcesso>(estado, Nomes.De);
                if (e is null) avisos.Add($"Estado desconhecido: {estado}");
                else p.Estado = e;
            }
            if (Recipiente(Valor("tipologia"), Valor("quantidade"), Valor("capacidade (m3)"), avisos) is { } r)
                p.Recipientes.Add(r);

            var jaExiste = !string.IsNullOrWhiteSpace(p.RefProjetista) && g.ExisteRef(p.RefProjetista);
            linhas.Add(new LinhaImportada(n + 1, p, avisos, jaExiste));
        }
        return linhas;
    }

    /// <summary>Cria os processos que ainda não existem. Devolve quantos se criaram.</summary>
    public static int Aplicar(Gabinete g, IEnumerable<LinhaImportada> linhas)
    {
        var criados = 0;
        foreach (var l in linhas.Where(l => !l.JaExiste))
        {
            g.Criar(l.Processo);
            criados++;
        }
        return criados;
    }

    /// <summary>
    /// The row's group of containers, or null when it has no capacity or a value that cannot be
    /// used; a blank tipologia is Superficial and a blank quantity 1.
    /// </summary>
    private static RecipienteProcesso? Recipiente(string? tipologia, string? quantidade, string? capacidade, List<string> avisos)
    {
        if (tipologia is null && quantidade is null && capacidade is null) return null;
        var r = new RecipienteProcesso();
        var ok = true;
        if (tipologia is not null)
        {
            var t = PorNome<Tipologia>(tipologia, ClassificacaoInstalacao.Nome);
            if (t is null) { avisos.Add($"Tipologia desconhecida: {tipologia}"); ok = false; }
            else r.Tipologia = t.Value;
        }
        if (quantidade is not null)
        {
            if (int.TryParse(quantidade, NumberStyles.Integer, CultureInfo.InvariantCulture, out var q) && q >= 1) r.Quantidade = q;
            else { avisos.Add($"Quantidade não é um número: {quantidade}"); ok = false; }
        }
        if (capacidade is null) return null;
        if (double.TryParse(capacidade.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var c) && c > 0) r.CapacidadeM3 = c;
        else { avisos.Add($"Capacidade não é um número: {capacidade}"); ok = false; }
        return ok ? r : null;
    }

    /// <summary>O membro do enum cujo nome legível é este texto, ou null.</summary>
    private static T? PorNome<T>(string texto, Func<T, string> nome) where T : struct, Enum
        => Enum.GetValues<T>().Where(x => Normal(nome(x)) == Normal(texto)).Cast<T?>().FirstOrDefault();

    /// <summary>A chave de um título de coluna: a coluna do processo, ou o nome do campo do recipiente.</summary>
    private static string? Chave(string titulo)
    {
        var t = Normal(titulo);
        if (t is "classe") return "classe_escrita";
        if (t is "tipologia" or "quantidade" or "capacidade (m3)") return t;
        return Gabinete.CamposSync.Where(c => Colunas.Contains(c.Coluna) && Normal(c.Rotulo) == t)
            .Select(c => c.Coluna).FirstOrDefault();
    }

    /// <summary>Sem acentos, em minúsculas e sem espaços à volta: "Nº ref." fica "no ref.", "m³" fica "m3".</summary>
    private static string Normal(string s)
        => new string(s.Trim().Normalize(NormalizationForm.FormKD)
                .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray())
            .ToLowerInvariant();
}
