/*
 * Opens the workbook as a zip archive, loads the shared-string table, finds the first sheet
 * through workbook.xml and its relationships, and turns every row element into a string array
 * indexed by column. The local Doc helper loads a part, or yields null when the part is missing;
 * both the sheet lookup and the shared strings go through it. Only stored values are read, so a
 * formula cell gives its cached text.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace BrimeVo.Processos;

/// <summary>
/// Leitor mínimo de ficheiros <c>.xlsx</c>, feito à mão para não puxar por uma dependência.
/// Lê só os valores guardados nas células da primeira folha; fórmulas e formatação ficam de fora.
/// </summary>
/// <remarks>
/// Cada linha devolvida tem o comprimento da coluna mais à direita que trouxer valor — lacunas pelo meio ficam a
/// cadeia vazia. Não prolonga até o tamanho que a folha declara: uma folha que se estendesse até AZ só com cinco
/// colunas preenchidas teria dezenas de colunas vazias em cada linha.
/// </remarks>
public static class LeitorXlsx
{
    /// <summary>
    /// M names the spreadsheet elements, R the r:id attribute on each sheet entry, and Pr the
    /// package Relationship elements.
    /// </summary>
    private static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Pr = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static List<string[]> Ler(string caminho)
    {
        using var ficheiro = File.OpenRead(caminho);
        return Ler(ficheiro);
    }

    public static List<string[]> Ler(Stream xlsx)
    {
        // The archive is disposed on return and, without leaveOpen, also closes the stream it was
        // given.
        using var zip = new ZipArchive(xlsx, ZipArchiveMode.Read);

        XDocument? Doc(string nome)
        {
            var entrada = zip.GetEntry(nome);
            if (entrada is null) return null;
            using var conteudo = entrada.Open();
            return XDocument.Load(conteudo);
        }

        // Os textos partilhados: as células devolvem índices, não texto.
        var textos = Doc("xl/sharedStrings.xml")?.Root?
            .Elements(M + "si")
            .Select(si => string.Concat(si.Descendants(M + "t").Select(t => t.Value)))
            .ToList() ?? [];

        var folha = PrimeiraFolha(zip, Doc)
            ?? throw new InvalidDataException("O ficheiro não tem folhas.");

        var linhas = new List<string[]>();
        // Rows are taken in document order and their own r attribute is ignored, so a row the
        // sheet omits leaves no gap: the list index and the sheet row number can differ.
        foreach (var linha in folha.Descendants(M + "row"))
        {
            var celulas = new SortedDictionary<int, string>();
            var cursor = 0;
            foreach (var celula in linha.Elements(M + "c"))
            {
                // A cell without a reference takes the column after the previous cell; a repeated
                // column overwrites the earlier value.
                var coluna = celula.Attribute("r") is { } r ? Coluna(r.Value) : cursor;
                cursor = coluna + 1;

                var tipo = (string?)celula.Attribute("t");
                var valor = celula.Element(M + "v")?.Value;
                // A shared-string index that does not parse or is out of range falls to the last
                // arm and returns the raw index text; numbers and booleans come back as their
                // stored text.
                celulas[coluna] = tipo switch
                {
                    "s" when int.TryParse(valor, out var indice) && indice < textos.Count => textos[indice],
                    "inlineStr" => string.Concat(celula.Descendants(M + "t").Select(t => t.Value)),
                    _ => valor ?? "",
                };
            }

            // O comprimento vai só até à coluna mais à direita com valor: prolongar até `dimension` preenchia a
            // distância declarada com cadeias vazias. O que ficar por preencher pelo meio continua a aparecer,
            // porque o mais à direita vem em índice (SortedDictionary).
            var fim = celulas.Count == 0 ? 0 : celulas.Keys.Max() + 1;
            // Example: cells in columns 0 and 3 give an array of 4 with "" at 1 and 2; a row with
            // no cells gives an empty array, which is still added.
            var linhaDados = new string[fim];
            for (var n = 0; n < fim; n++) linhaDados[n] = celulas.GetValueOrDefault(n, "");
            linhas.Add(linhaDados);
        }

        return linhas;
    }

    /// <summary>A folha que os workbooks Excel abrem por defeito é a primeira do <c>&lt;sheets&gt;</c>.</summary>
    private static XDocument? PrimeiraFolha(ZipArchive zip, Func<string, XDocument?> doc)
    {
        var workbook = doc("xl/workbook.xml");
        var rels = doc("xl/_rels/workbook.xml.rels");

        var folha = workbook?.Root?.Element(M + "sheets")?.Elements(M + "sheet").FirstOrDefault();
        var rid = (string?)folha?.Attribute(R + "id");

        var alvo = rels?.Root?.Elements(Pr + "Relationship")
            .FirstOrDefault(r => (string?)r.Attribute("Id") == rid)?
            .Attribute("Target")?.Value;

        if (alvo is not null)
        {
            // An absolute target is taken from the archive root; a relative one is resolved
            // against xl/, so worksheets/sheet1.xml becomes xl/worksheets/sheet1.xml.
            var caminho = alvo.StartsWith('/') ? alvo.TrimStart('/') : "xl/" + alvo;
            if (doc(caminho) is { } documento)
                return documento;
        }

        // Sem relações legíveis, a primeira folha física serve.
        var entrada = zip.Entries
            .Where(e => e.FullName.StartsWith("xl/worksheets/") && e.FullName.EndsWith(".xml"))
            .OrderBy(e => e.FullName)
            .FirstOrDefault();
        return entrada is null ? null : doc(entrada.FullName);
    }

    /// <summary>
    /// Índice de coluna a partir da referência de célula (<c>A1</c> → 0, <c>AA3</c> → 26).
    /// </summary>
    public static int Coluna(string referencia)
    {
        // Letters are read as bijective base 26 until the first non-letter: for AA3, the first A
        // gives 1, the second gives 1·26+1 = 27, and the result is 26; lower case counts the same,
        // and a reference with no letters gives -1.
        var indice = 0;
        foreach (var c in referencia)
        {
            if (!char.IsAsciiLetter(c)) break;
            indice = indice * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        }
        return indice - 1;
    }
}
