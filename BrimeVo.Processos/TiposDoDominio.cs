/*
 * Enums for the route of submission, case state, request state and awaited party; no member sets a
 * value, so each counts up from zero.
 */
namespace BrimeVo.Processos
{
    public enum Via
    {
        Camara,
        Obra,
        DGEG,
        IPQ,
        Outra
    }

    /// <summary>
    /// Nomes.De shows every value after Concluido as Cancelado, so a member added here needs its own
    /// arm there.
    /// </summary>
    public enum EstadoProcesso
    {
        EmCurso,
        Pendente,
        Concluido,
        Cancelado
    }

    public enum EstadoPedido
    {
        /// <summary>
        /// Being zero, PorEntregar is the default for any unset EstadoPedido value.
        /// </summary>
        PorEntregar,
        Entregue,
        EmConsulta,
        Deferido,
        Indeferido,
        Arquivado
    }

    public enum PendenteDe
    {
        ClienteFinal,
        EntidadeAdjudicante,
        EntidadeLicenciadora,
        Vistoria
    }
}
