/*
 * Turns the licensing enums into Portuguese display labels, with one switch expression per enum.
 * In each, the discard arm serves the last member and any other value, such as a newly added
 * member or an undefined cast integer, so those show the last label.
 */

namespace BrimeVo.Processos;

/// <summary>Os nomes legíveis dos estados, das pendências e das vias.</summary>
public static class Nomes
{
    public static string De(EstadoProcesso e) => e switch
    {
        EstadoProcesso.EmCurso => "Em curso",
        EstadoProcesso.Pendente => "Pendente",
        EstadoProcesso.Concluido => "Concluído",
        _ => "Cancelado",
    };

    public static string De(PendenteDe p) => p switch
    {
        PendenteDe.ClienteFinal => "Cliente Final",
        PendenteDe.EntidadeAdjudicante => "Entidade Adjudicante",
        PendenteDe.EntidadeLicenciadora => "Entidade Licenciadora",
        _ => "Vistoria",
    };

    public static string De(EstadoPedido e) => e switch
    {
        EstadoPedido.PorEntregar => "Por entregar",
        EstadoPedido.Entregue => "Entregue",
        EstadoPedido.EmConsulta => "Em consulta",
        EstadoPedido.Deferido => "Deferido",
        EstadoPedido.Indeferido => "Indeferido",
        _ => "Arquivado",
    };

    /// <summary>
    /// Any Via other than the four named here shows as Outra.
    /// </summary>
    public static string De(Via v) => v switch
    {
        Via.Camara => "Câmara Municipal",
        Via.Obra => "Obra (RJUE)",
        Via.DGEG => "DGEG",
        Via.IPQ => "IPQ",
        _ => "Outra",
    };
}
