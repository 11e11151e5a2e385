/*
 * PacotePedido: each refusal of a package that is not a valid request, and the documents routed
 * to the case's subfolders without being copied twice.
 */
using System.Text.Json;
using BrimeVo.Processos;
using Xunit;

namespace BrimeVo.Tests;

public class PacotePedidoTestes
{
    /// <summary>
    /// Each test instance gets a fresh Gabinete, so the final empty-list check only sees what this
    /// test's own imports left behind.
    /// </summary>
    private readonly Gabinete _g = Ambiente.GabineteNovo();

    /// <summary>
    /// Builds the JSON body of a request with a format name, a version and one sync operation per
    /// id, falling back to a single "p1" when no ids are passed, so each refusal case can change
    /// exactly one field.
    /// </summary>
    private static string Dados(string formato = "norderio-pedido", int versao = 1, params string[] ids)
        => JsonSerializer.Serialize(new
        {
            formato, versao,
            operacoes = (ids.Length == 0 ? ["p1"] : ids).Select(id => new OperacaoSync("u", "processo", id, "{\"campos\":{\"designacao\":\"X\"}}", "R", "q")),
        });

    [Fact]
    public void Recusa_o_que_nao_e_um_pedido_valido()
    {
        // A file that has a .zip name but holds plain text, so the first case fails before any
        // entry is read.
        var texto = Path.Combine(Ambiente.PastaNova(), "pedido.zip");
        File.WriteAllText(texto, "nada");
        (string Zip, string Mensagem)[] casos =
        [
            (texto, "não é um .zip válido"),
            (Ambiente.Zip("a.zip", ("outro.json", Dados())), "não é um Pedido de Processo"),
            (Ambiente.Zip("b.zip", (PacotePedido.FicheiroDados, Dados(formato: "outro"))), "não é um Pedido de Processo"),
            (Ambiente.Zip("c.zip", (PacotePedido.FicheiroDados, "{ partido")), "não é um Pedido de Processo"),
            (Ambiente.Zip("d.zip", (PacotePedido.FicheiroDados, Dados(versao: 2))), "versão mais recente"),
            (Ambiente.Zip("e.zip", (PacotePedido.FicheiroDados, Dados("norderio-pedido", 1, "p1", "p2"))), "processo inválido"),
            (Ambiente.Zip("f.zip", (PacotePedido.FicheiroDados, Dados("norderio-pedido", 1, "../p1"))), "processo inválido"),
        ];
        // Every case must throw InvalidDataException with the expected fragment: wrong entry name,
        // wrong format, unparseable JSON, newer version, two processes in one package, and an id
        // that climbs out of its folder.
        foreach (var (zip, mensagem) in casos)
            Assert.Contains(mensagem, Assert.Throws<InvalidDataException>(() => PacotePedido.Importar(_g, zip)).Message);
        // No refused package may leave a process behind.
        Assert.Empty(_g.Listar());
    }

    [Fact]
    public void Os_documentos_vao_para_as_subpastas_e_nao_se_copiam_duas_vezes()
    {
        var zip = Ambiente.Pedido("abc", "Casa", "a.pdf", "2_Projeto/planta.pdf", "Outra/c.pdf");

        var r = PacotePedido.Importar(_g, zip);
        Assert.Equal((true, 3, "Casa"), (r.Novo, r.Documentos, r.Processo.Designacao));
        var pasta = _g.CaminhoPasta(r.Processo);
        // Both the loose "a.pdf" and "Outra/c.pdf" end up in 1_Cliente_Adjudicante, while
        // "2_Projeto/planta.pdf" keeps its own folder; Order makes the comparison independent of
        // the file system's enumeration order.
        Assert.Equal(["a.pdf", "c.pdf"], Directory.GetFiles(Path.Combine(pasta, "1_Cliente_Adjudicante")).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(pasta, "2_Projeto", "planta.pdf")));

        // Importing the same zip again finds the existing process and copies nothing, so the
        // folder still holds two files.
        r = PacotePedido.Importar(_g, zip);
        Assert.Equal((false, 0), (r.Novo, r.Documentos));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(pasta, "1_Cliente_Adjudicante")).Length);
    }
}
