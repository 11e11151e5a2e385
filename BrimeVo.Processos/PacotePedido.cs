/*
 * Reads a zipped request package into the Gabinete. It opens the archive, reads the JSON data
 * entry and checks its format, its version and that it names a single case. It then applies the
 * recorded operations only when that case did not exist yet. Every entry under the documents
 * prefix is then routed by its first path segment to a known case subfolder and stored through
 * GuardarFicheiro. Oversized entries, and files already present with the same size, are skipped.
 */
using System.IO.Compression;
using System.Text.Json;

namespace BrimeVo.Processos;

/// <summary>Pedido de Processo (.zip). O Gabinete entrega, num ficheiro, o processo — registo, atribuições
/// e recipientes — e todos os documentos; a Loja importa-o.</summary>
public static class PacotePedido
{
    /// <summary>
    /// Looked up by exact full name, so the data entry must sit at the archive root.
    /// </summary>
    public const string FicheiroDados = "pedido.norderio.json";
    /// <summary>
    /// Matched ordinally, so the case of the prefix and its trailing slash must match exactly.
    /// </summary>
    public const string PastaDocumentos = "documentos/";
    public const string Formato = "norderio-pedido";
    /// <summary>
    /// Only packages with a higher Versao are refused; equal or lower versions are accepted.
    /// </summary>
    private const int VersaoSuportada = 1;

    /// <summary>Subpasta onde cai um documento sem categoria conhecida.</summary>
    public const string Subpasta = "1_Cliente_Adjudicante";

    // Um documento maior do que isto não é um documento; é um pedido feito para rebentar a máquina da Loja.
    private const long MaxBytesDocumento = 50L * 1024 * 1024;

    /// <summary>
    /// Web defaults match property names case-insensitively, so a camelCase "formato" fills
    /// Formato.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A missing Operacoes leaves the list null, which the Count check below rejects.
    /// </summary>
    private sealed record Conteudo(string Formato, int Versao, int Pedido, List<OperacaoSync> Operacoes);

    /// <summary>Importa um Pedido a partir de um ficheiro.</summary>
    public static ResultadoPedido Importar(Gabinete g, string caminhoZip)
    {
        // This overload owns the file stream and closes it after the import.
        using var f = File.OpenRead(caminhoZip);
        return Importar(g, f);
    }

    /// <summary>Importa um Pedido a partir de um fluxo. Devolve o processo e quantos documentos entraram.</summary>
    public static ResultadoPedido Importar(Gabinete g, Stream zip)
    {
        ZipArchive a;
        // leaveOpen keeps the caller's stream open when the archive is disposed, and a corrupt zip
        // is rethrown with a clearer message.
        try { a = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true); }
        catch (InvalidDataException) { throw new InvalidDataException("Este ficheiro não é um Pedido de Processo do NordeRio (não é um .zip válido)."); }

        using (a)
        {
            var entrada = a.GetEntry(FicheiroDados)
                ?? throw new InvalidDataException("Este ficheiro não é um Pedido de Processo do NordeRio.");
            Conteudo? conteudo;
            try
            {
                using var f = entrada.Open();
                conteudo = JsonSerializer.Deserialize<Conteudo>(f, Json);
            }
            catch (JsonException) { conteudo = null; }
            // Unparseable JSON, a wrong format and an empty or missing operation list all give the
            // same error.
            if (conteudo == null || conteudo.Formato != Formato || conteudo.Operacoes is not { Count: > 0 })
                throw new InvalidDataException("Este ficheiro não é um Pedido de Processo do NordeRio.");
            if (conteudo.Versao > VersaoSuportada)
                throw new InvalidDataException("Este pedido foi criado por uma versão mais recente da plataforma. Atualize o NordeRio Processos.");

            var operacoes = conteudo.Operacoes;
            // The first operation's id is the reference that every other operation must repeat.
            var id = operacoes[0].ProcessoId;
            // Um pedido tem de falar de um só processo, e de um que caiba no seu respetivo diretório.
            if (id is not { Length: > 0 and <= 64 } || !id.All(char.IsAsciiLetterOrDigit) || operacoes.Any(o => o.ProcessoId != id))
                throw new InvalidDataException("O pedido está danificado (processo inválido).");

            // Known before anything is applied: for a case that already exists the operations are
            // ignored, but documents are still copied.
            var eraNovo = g.Obter(id) == null;
            if (eraNovo)
                foreach (var o in operacoes) g.AplicarRemota(o);

            // Asked again because, for a new case, only the applied operations can have created
            // it.
            var p = g.Obter(id) ?? throw new InvalidDataException("O pedido não tem os dados do processo.");

            // Os documentos vão para as subpastas do processo em disco.
            var raiz = g.CriarPasta(p);
            var recebidos = 0;
            foreach (var e in a.Entries)
            {
                // Skips entries outside the prefix, folder entries (empty Name) and entries whose
                // declared size exceeds 50 MiB.
                if (!e.FullName.StartsWith(PastaDocumentos, StringComparison.Ordinal) || e.Name.Length == 0 || e.Length > MaxBytesDocumento) continue;
                // For example, "documentos/X/a.pdf" passes "X/a.pdf", so X is used if it is a
                // known subfolder.
                var subpasta = SubpastaDe(e.FullName[PastaDocumentos.Length..]);
                var destino = Path.Combine(raiz, subpasta, e.Name);
                // Se a Loja já tem este ficheiro com o mesmo tamanho, fica a cópia dela.
                if (File.Exists(destino) && new FileInfo(destino).Length == e.Length) continue;
                // The whole entry is held in memory, bounded by the size check above.
                using var m = new MemoryStream();
                using (var dados = e.Open()) dados.CopyTo(m);
                g.GuardarFicheiro(p, subpasta, e.Name, m.ToArray());
                recebidos++;
            }
            // The count covers only files written, not those skipped as already present.
            return new ResultadoPedido(p, eraNovo, recebidos);
        }
    }

    /// <summary>A parte do caminho de um documento dentro do Pedido, mapeada para uma subpasta do processo.
    /// Um caminho desconhecido cai na subpasta por omissão.</summary>
    private static string SubpastaDe(string relativo)
    {
        // For "a.pdf", cut is -1, and for "/a.pdf" it is 0, so both fall back to the default.
        // "A/B/c.pdf" yields only "A".
        var cut = relativo.IndexOf('/');
        if (cut <= 0) return Subpasta;
        var topo = relativo[..cut];
        return Gabinete.Subpastas.Contains(topo) ? topo : Subpasta;
    }
}
