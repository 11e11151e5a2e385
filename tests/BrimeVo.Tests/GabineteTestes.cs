/*
 * Gabinete's rules: history rows only for what changed, the request upsert, the documents that
 * follow the class, the remote operations and their repeats, and the document matrix.
 */
using System.Text.Json;
using BrimeVo.Core.Models.Licenciamento;
using BrimeVo.Processos;
using Xunit;

namespace BrimeVo.Tests;

/// <summary>
/// Gabinete is tested here directly, without a window, each test on a new gabinete folder whose
/// author is "Ana". History is read newest first, so Historico(id)[0] is the latest row and Take(n)
/// the last n changes. AplicarRemota returns true only when an operation changed stored data, which
/// is how repeats and refused input are told apart.
/// </summary>
public class GabineteTestes
{
    private readonly Gabinete _g = Ambiente.GabineteNovo("Ana");

    /// <summary>
    /// Each call gets a fresh operation id, so repeated cases in the table below are distinct
    /// operations with the same data; their false result shows an operation that changes nothing
    /// counts as not applied.
    /// </summary>
    private static OperacaoSync Op(string tipo, string id, object dados)
        => new(Guid.NewGuid().ToString("N"), tipo, id, JsonSerializer.Serialize(dados), "Rita", "2026-12-01 10:00:00");

    [Fact]
    public void Guardar_so_escreve_historico_do_que_mudou()
    {
        // Creating writes one history row, and saving an unchanged process writes none.
        var p = _g.Criar(new Processo { Designacao = "Casa", Morada = "Rua A" });
        _g.Guardar(p);
        Assert.Single(_g.Historico(p.Id));

        // " Rua B " is expected back as "Rua B", so text is trimmed before it is compared and
        // stored; three changes make three rows, four in all.
        p.Morada = " Rua B ";
        p.Estado = EstadoProcesso.Pendente;
        p.PendenteDe = PendenteDe.ClienteFinal;
        _g.Guardar(p);

        var h = _g.Historico(p.Id).Take(3).Select(a => $"{a.Campo}: {a.Antes} → {a.Depois} ({a.Autor})").Order();
        Assert.Equal(["À espera de:  → Cliente Final (Ana)", "Estado do Processo: Em curso → Pendente (Ana)", "Morada: Rua A → Rua B (Ana)"], h);
        Assert.Equal(4, _g.Historico(p.Id).Count);
        // A blank designação is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => _g.Guardar(new Processo { Id = p.Id, Designacao = " " }));
    }

    [Fact]
    public void Guardar_pedido_cria_ou_atualiza_a_via_e_regista_so_o_que_muda()
    {
        var p = _g.Criar(new Processo { Designacao = "Casa" });
        // The first call creates the Câmara request with no state, recording "sem informação"; the
        // second updates that same request, so one request remains.
        _g.GuardarPedido(p.Id, Via.Camara, null, null, null);
        _g.GuardarPedido(p.Id, Via.Camara, EstadoPedido.Deferido, "CM-1", null);

        var pedido = Assert.Single(_g.Pedidos(p.Id));
        Assert.Equal((EstadoPedido.Deferido, "CM-1", (string?)null), (pedido.Estado, pedido.NumeroProcesso, pedido.NumeroAlvara));
        var campos = _g.Historico(p.Id).Select(a => $"{a.Campo}: {a.Antes} → {a.Depois}").ToList();
        Assert.Equal(["N.º processo Câmara Municipal:  → CM-1", "Pedido Câmara Municipal:  → Deferido"], campos.Take(2).Order());
        Assert.Contains("Pedido Câmara Municipal:  → sem informação", campos);
        // Four rows: the creation, the "sem informação" row, and the two rows of the second call.
        Assert.Equal(4, campos.Count);
    }

    [Fact]
    public void Os_documentos_seguem_a_classe_e_guardam_a_entrega()
    {
        // 10 m³ gives class A1, so the required documents match the A1 matrix one for one.
        var p = _g.Criar(new Processo { Designacao = "Casa", Recipientes = [new() { CapacidadeM3 = 10 }] });
        var docs = _g.Documentos(p.Id);
        Assert.Equal(_g.Matriz(ClasseInstalacao.A1).Count, docs.Count(d => d.Obrigatorio));
        var requerimento = docs.Single(d => d.Documento == "Requerimento de licenciamento");
        _g.MarcarDocumento(requerimento.Id, true);
        // A matrix document cannot be removed, so RetirarDocumento returns false.
        Assert.False(_g.RetirarDocumento(requerimento.Id));

        // At 1 m³ nothing is required, yet the delivered mark survives; back at 30 m³ the same
        // document is required and still delivered.
        _g.GuardarRecipientes(p.Id, [new() { CapacidadeM3 = 1 }]);
        docs = _g.Documentos(p.Id);
        Assert.DoesNotContain(docs, d => d.Obrigatorio);
        Assert.True(docs.Single(d => d.Id == requerimento.Id).Entregue);

        _g.GuardarRecipientes(p.Id, [new() { CapacidadeM3 = 30 }]);
        Assert.True(_g.Documentos(p.Id).Single(d => d.Id == requerimento.Id) is { Obrigatorio: true, Entregue: true });

        // " Declaração " and "Declaração" give a single document, so names are trimmed and the
        // second add does not duplicate it; a document added by hand can be removed.
        _g.AcrescentarDocumento(p.Id, Via.Obra, " Declaração ");
        _g.AcrescentarDocumento(p.Id, Via.Obra, "Declaração");
        var acrescentado = _g.Documentos(p.Id).Single(d => d.Documento == "Declaração");
        Assert.True(_g.RetirarDocumento(acrescentado.Id));
    }

    [Fact]
    public void Operacoes_remotas_aplicam_se_uma_vez_com_o_autor_delas()
    {
        const string id = "remoto1";
        // A field change for a process not yet created is not applied.
        Assert.False(_g.AplicarRemota(Op("campo", id, new { coluna = "morada", valor = "Rua R" })));
        var criar = Op("processo", id, new
        {
            campos = new Dictionary<string, string> { ["designacao"] = "Remoto", ["estado"] = "Pendente" },
            recipientes = new[] { new { tipologia = "Superficial", quantidade = 1, capacidadeM3 = 10.0 } },
        });
        // Applying the same creation twice: the second is recognised and returns false.
        Assert.True(_g.AplicarRemota(criar));
        Assert.False(_g.AplicarRemota(criar));
        var p = _g.Obter(id)!;
        // The text "Pendente" becomes the enum, and the single 10 m³ recipient gives class A1.
        Assert.Equal(("Remoto", EstadoProcesso.Pendente, ClasseInstalacao.A1), (p.Designacao, p.Estado, p.Classe));
        Assert.NotEmpty(_g.Documentos(id));

        (OperacaoSync Op, bool Aplica)[] casos =
        [
            (Op("campo", id, new { coluna = "morada", valor = "Rua R" }), true),
            (Op("campo", id, new { coluna = "morada", valor = " Rua R " }), false),
            (Op("campo", id, new { coluna = "estado", valor = "Voando" }), false),
            (Op("campo", id, new { coluna = "id", valor = "x" }), false),
            (Op("campo", id, new { coluna = "designacao", valor = "" }), false),
            (Op("recipientes", id, new { lista = new[] { new { tipologia = "Enterrado", quantidade = 2, capacidadeM3 = 30.0 }, new { tipologia = "Enterrado", quantidade = 0, capacidadeM3 = 1.0 } } }), true),
            (Op("recipientes", id, new { lista = new[] { new { tipologia = "Enterrado", quantidade = 2, capacidadeM3 = 30.0 } } }), false),
            (Op("pedido", id, new { via = "DGEG", estado = "Entregue", numeroProcesso = "D-1" }), true),
            (Op("pedido", id, new { via = "DGEG", estado = "Entregue", numeroProcesso = "D-1" }), false),
            (Op("pedido", id, new { via = "Marte", estado = "Entregue" }), false),
            (Op("nota", id, new { uid = "n1", texto = "Olá", autor = "Rita", quando = "2026-12-01 10:00:00" }), true),
            (Op("nota", id, new { uid = "n1", texto = "Olá", autor = "Rita", quando = "2026-12-01 10:00:00" }), false),
            (Op("documento", id, new { via = "DGEG", documento = "Extra", acao = "acrescentar" }), true),
            (Op("documento", id, new { via = "DGEG", documento = "Extra", acao = "marcar", entregue = true }), true),
            (Op("documento", id, new { via = "DGEG", documento = "Extra", acao = "marcar", entregue = true }), false),
            (Op("documento", id, new { via = "DGEG", documento = "Extra", acao = "retirar" }), true),
            (Op("documento", id, new { via = "DGEG", documento = "Estudo de segurança", acao = "retirar" }), false),
            (Op("voar", id, new { }), false),
            (new OperacaoSync("x", "campo", id, "{ isto não é json", "Rita", "agora"), false),
        ];
        // Each case expects true only when data changes: trimmed or equal values, an unknown state
        // or via, the id column, a blank designação, a repeated note uid, a repeated mark,
        // removing a matrix document, an unknown type and unreadable JSON all return false;
        // op.Dados names the failing case.
        foreach (var (op, aplica) in casos)
            Assert.True(aplica == _g.AplicarRemota(op), op.Dados);

        p = _g.Obter(id)!;
        // Two 30 m³ recipients give 60 m³, class Geral; the quantity-0 recipient was dropped, so
        // the next equal list changed nothing.
        Assert.Equal(("Rua R", ClasseInstalacao.Geral), (p.Morada, p.Classe));
        // The newest history row carries the operation's author and time, not the gabinete's
        // author.
        Assert.Equal(("Rita", "2026-12-01 10:00:00"), (_g.Historico(id)[0].Autor, _g.Historico(id)[0].Quando));
        Assert.Equal("Olá", Assert.Single(_g.Notas(id)).Texto);
    }

    [Fact]
    public void A_matriz_embutida_serve_as_classes_e_so_uma_nova_nao_vazia_a_substitui()
    {
        // The B1 matrix is empty, Geral has no Câmara document, and every other class listed has
        // at least one.
        Assert.Empty(_g.Matriz(ClasseInstalacao.B1));
        Assert.All(_g.Matriz(ClasseInstalacao.Geral), d => Assert.NotEqual(Via.Camara, d.Via));
        Assert.All(new[] { ClasseInstalacao.B2, ClasseInstalacao.A1, ClasseInstalacao.A2, ClasseInstalacao.A3 },
            c => Assert.Contains(_g.Matriz(c), d => d.Via == Via.Camara));
        // 2 m³ gives class B2, used to see the new matrix reach existing processes.
        var p = _g.Criar(new Processo { Designacao = "Casa", Recipientes = [new() { CapacidadeM3 = 2 }] });

        // An empty list replaces nothing, returns 0 and leaves the update timestamp unset.
        Assert.Equal(0, _g.AtualizarMatriz([]));
        Assert.Null(_g.Definicao("matriz_atualizada_em"));
        // One row returns 1 and replaces the B2 matrix, and the existing B2 process's required
        // documents follow it.
        Assert.Equal(1, _g.AtualizarMatriz([new DocumentoMatriz("B2", Via.IPQ, "Só este", 1, false)]));

        Assert.Equal("Só este", Assert.Single(_g.Matriz(ClasseInstalacao.B2)).Documento);
        Assert.Equal(["Só este"], _g.Documentos(p.Id).Where(d => d.Obrigatorio).Select(d => d.Documento));
        Assert.NotNull(_g.Definicao("matriz_atualizada_em"));
        // Reopening the folder shows the replacement was stored, not only held in memory.
        Assert.Equal(1, Gabinete.Abrir(_g.Pasta, "Ana").Matriz(ClasseInstalacao.B2).Count);
        _g.GuardarDefinicao("tema", "claro");
        // A second save of the same key overwrites the first.
        _g.GuardarDefinicao("tema", "escuro");
        Assert.Equal("escuro", _g.Definicao("tema"));
    }
}
