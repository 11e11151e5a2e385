/*
 * Turns one Processo into the strings a list row shows; every property is computed on each read,
 * so it reflects the Processo's current values.
 */
using System.Linq;
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

/// <summary>Uma linha da lista, já apresentada.</summary>
public sealed class ProcessoItem
{
    public ProcessoItem(Processo p) => Processo = p;

    public Processo Processo { get; }

    /// <summary>
    /// The designer reference is prefixed only when it is not blank, as "REF · designação".
    /// </summary>
    public string Titulo => string.IsNullOrWhiteSpace(Processo.RefProjetista)
        ? Processo.Designacao
        : $"{Processo.RefProjetista} · {Processo.Designacao}";

    /// <summary>
    /// Blank parts are dropped so no stray separator appears; if both are blank the result is "".
    /// </summary>
    public string Subtitulo => string.Join(" · ", new[] { Processo.Concelho, Processo.EntidadeAdjudicante }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>A classe, ou "—" quando não há.</summary>
    public string Classe => Processo.Classe?.ToString() ?? "—";

    /// <summary>
    /// A pending process names who it waits on only when PendenteDe is set; otherwise it shows just
    /// the state name.
    /// </summary>
    public string Estado => Processo.Estado switch
    {
        null => "sem estado",
        EstadoProcesso.Pendente when Processo.PendenteDe is { } pendenteDe => $"Pendente · {Nomes.De(pendenteDe)}",
        var e => Nomes.De(e.Value),
    };

    public bool Diverge => Processo.ClasseDiverge;

    /// <summary>
    /// Empty when the written and calculated classes agree, so the row shows no warning.
    /// </summary>
    public string Aviso => Diverge
        ? $"Classe escrita {Processo.ClasseEscrita}, calculada {Processo.Classe}"
        : "";
}
