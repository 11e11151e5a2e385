/*
 * Holds the records for case-sync operations. OperacaoSync names the case, kind, author and time,
 * and carries its payload as the Dados string. The other records describe payload contents:
 * fields, containers, case opening and state updates.
 */

namespace BrimeVo.Processos;

/// <summary>Uma operação do Diário do Processo: sabe-se quê, a quem, quando e por quem.</summary>
public sealed record OperacaoSync(string Uid, string Tipo, string ProcessoId, string Dados, string Autor, string Quando);

/// <summary>Dados de criar ou repor uma atribuição.</summary>
public sealed record DadosCampo(string Coluna, string Valor);

/// <summary>Um tipo de recipiente.</summary>
public sealed record DadosRecipiente(string Tipologia, int Quantidade, double CapacidadeM3)
{
    /// <summary>
    /// Tipologia is kept as its ToString text, while quantity and capacity are copied as they are.
    /// </summary>
    public static DadosRecipiente De(RecipienteProcesso r) => new(r.Tipologia.ToString(), r.Quantidade, r.CapacidadeM3);
}

/// <summary>Uma lista de recipientes.</summary>
public sealed record DadosRecipientes(List<DadosRecipiente> Lista);

/// <summary>Dados de abrir um processo: uns campos de apoio e os recipientes do registo.</summary>
public sealed record DadosProcesso(Dictionary<string, string>? Campos, List<DadosRecipiente> Recipientes);

/// <summary>Dados de actualizar o estado do processo.</summary>
public sealed record DadosPedido(string Via, string? Estado, string? NumeroProcesso, string? NumeroAlvara);
