/*
 * Holds the licensing data: a Processo carries its tanks and derives total capacity and
 * installation class from them through the core ClassificacaoInstalacao. Requests, documents,
 * notes and change records point back to it through a ProcessoId string that holds Processo.Id.
 * Nothing here enforces that link or fills the timestamp strings.
 */
using BrimeVo.Core.Models.Licenciamento;
using BrimeVo.Core.Services.Licenciamento;

namespace BrimeVo.Processos;

/// <summary>Uma instalação em licenciamento — uma linha do POGeral.</summary>
public sealed class Processo
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit Guid without hyphens; an Id assigned later
    /// replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? RefProjetista { get; set; }
    public string? RefAdjudicante { get; set; }
    public string? EntidadeAdjudicante { get; set; }
    public string? Tipo { get; set; }
    public string Designacao { get; set; } = "";
    public string Espaco { get; set; } = "Privado";
    public string? Morada { get; set; }
    public string? Concelho { get; set; }
    public string? EntidadeLicenciadora { get; set; }
    public string? ClasseEscrita { get; set; }
    /// <summary>
    /// Starts as EmCurso but can be set to null, which is distinct from any of the states.
    /// </summary>
    public EstadoProcesso? Estado { get; set; } = EstadoProcesso.EmCurso;
    public PendenteDe? PendenteDe { get; set; }
    public string? Responsavel { get; set; }
    public string? Contactos { get; set; }
    /// <summary>A pasta onde os documentos físicos estão.</summary>
    public string? Pasta { get; set; }
    public string CriadoEm { get; set; } = "";
    public string AtualizadoEm { get; set; } = "";
    public List<RecipienteProcesso> Recipientes { get; set; } = [];

    /// <summary>
    /// Recomputed on every read from the current Recipientes, each converted by ParaCore, so edits
    /// to the list show at once.
    /// </summary>
    public double CapacidadeGlobal =>
        ClassificacaoInstalacao.CapacidadeGlobal(Recipientes.Select(r => r.ParaCore()));

    /// <summary>
    /// Also rebuilt on each read; when it is null, ClasseDiverge is false.
    /// </summary>
    public ClasseInstalacao? Classe =>
        ClassificacaoInstalacao.Calcular(Recipientes.Select(r => r.ParaCore()).ToList());

    /// <summary>
    /// Onde a classe que o POGeral traz <b>não bate</b> com a que se calcula dos reservatórios. Mostra-a sem
    /// decidir nada — quem manda são os reservatórios.
    /// </summary>
    public bool ClasseDiverge =>
        !string.IsNullOrWhiteSpace(ClasseEscrita)
        && Classe is { } c
        && !string.Equals(ClasseEscrita.Trim(), c.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>De que ficheiro e de que linha veio.</summary>
    public string? Origem { get; set; }
}

/// <summary>Um reservatório tal como veio da análise — a tipologia, a contagem e a capacidade em m³.</summary>
public sealed class RecipienteProcesso
{
    public int Id { get; set; }
    public Tipologia Tipologia { get; set; }
    /// <summary>
    /// Defaults to 1, so a tank built without a count still counts once in ParaCore.
    /// </summary>
    public int Quantidade { get; set; } = 1;
    public double CapacidadeM3 { get; set; }

    /// <summary>
    /// Builds a new core Recipiente on each call; nothing is cached.
    /// </summary>
    public Recipiente ParaCore() => new(Tipologia, Quantidade, CapacidadeM3);
}

/// <summary>Um pedido feito a uma entidade — o POSecundarios, com o estado, como está na folha.</summary>
public sealed class Pedido
{
    public int Id { get; set; }
    /// <summary>
    /// Holds the Id of the owning Processo; it is empty until set.
    /// </summary>
    public string ProcessoId { get; set; } = "";
    public Via Via { get; set; }
    public EstadoPedido? Estado { get; set; }
    public string? NumeroProcesso { get; set; }
    public string? NumeroAlvara { get; set; }
    public string AtualizadoEm { get; set; } = "";
}

/// <summary>Uma coisa dita a propósito de um processo.</summary>
public sealed class Nota
{
    public int Id { get; set; }
    /// <summary>Identificador estável, para a reimportação de um ficheiro não duplicar o que já está escrito.</summary>
    public string? Uid { get; set; }
    public string ProcessoId { get; set; } = "";
    public string Texto { get; set; } = "";
    public string Autor { get; set; } = "";
    public string Quando { get; set; } = "";
}

/// <summary>
/// Um documento da matriz (POListaDocumentos) posto num processo. <c>AConfirmar</c> guarda o que a matriz só desenha
/// a cor, e um dossier sem ele não acusa o que está por decidir.
/// </summary>
public sealed class DocumentoProcesso
{
    public int Id { get; set; }
    public string ProcessoId { get; set; } = "";
    public Via Via { get; set; }
    public string Documento { get; set; } = "";
    public bool Obrigatorio { get; set; }
    public bool AConfirmar { get; set; }
    public bool Entregue { get; set; }
}

/// <summary>
/// Uma alteração feita a um processo, com o valor antes e depois.
/// Cada alteração fica registada por si.
/// </summary>
public sealed class Alteracao
{
    /// <summary>
    /// Has no Id of its own, so two records with equal fields cannot be told apart.
    /// </summary>
    public string ProcessoId { get; set; } = "";
    public string Campo { get; set; } = "";
    public string Autor { get; set; } = "";
    public string? Antes { get; set; }
    public string? Depois { get; set; }
    public string Quando { get; set; } = "";
}

/// <summary>
/// Uma linha da matriz de documentos, com a via de cada um escrita.
/// <c>Classe</c> é o texto que a folha traz (I, II, III).
/// </summary>
public sealed record DocumentoMatriz(string Classe, Via Via, string Documento, int Ordem, bool AConfirmar);

/// <summary>
/// O que resultou de dar entrada a um pedido: o processo, se foi criado agora e quantos documentos lhe ficaram.
/// </summary>
public sealed record ResultadoPedido(Processo Processo, bool Novo, int Documentos);
