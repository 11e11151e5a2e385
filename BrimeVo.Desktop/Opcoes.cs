/*
 * Holds the fixed choice lists for the forms' selectors and converts between a selector index and
 * the nullable enums.
 */
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

/// <summary>Os valores dos seletores, com a opção "sem nada" na posição 0.</summary>
public static class Opcoes
{
    public static readonly string[] Estados = { "Em curso", "Pendente", "Concluído", "Cancelado", "(sem estado)" };
    public static readonly string[] PendentesDe = { "Cliente Final", "Entidade Adjudicante", "Entidade Licenciadora", "Vistoria" };
    public static readonly string[] EstadosPedido = { "(sem informação)", "Por entregar", "Entregue", "Em consulta", "Deferido", "Indeferido", "Arquivado" };
    public static readonly string[] Espacos = { "Privado", "Público" };
    public static readonly string[] Tipologias = { "Superficial", "Enterrado", "Recoberto", "Garrafas" };
    public static readonly string[] Filtros = { "Todos", "Em curso", "Pendente", "Concluído", "Cancelado", "Classe não bate certo" };

    /// <summary>
    /// The first four entries of Estados must follow the enum's numeric order; null maps to 4, the
    /// "(sem estado)" entry.
    /// </summary>
    public static int Indice(EstadoProcesso? e) => e.HasValue ? (int)e.Value : 4;
    /// <summary>
    /// Any index outside 0–3, including -1 for no selection or 4, becomes null.
    /// </summary>
    public static EstadoProcesso? Estado(int i) => i is < 0 or > 3 ? null : (EstadoProcesso)i;

    /// <summary>
    /// Shifted by one because index 0 is "(sem informação)": index 2 ("Entregue") becomes
    /// (EstadoPedido)1.
    /// </summary>
    public static int Indice(EstadoPedido? e) => e.HasValue ? (int)e.Value + 1 : 0;
    public static EstadoPedido? EstadoPedido(int i) => i < 1 ? null : (EstadoPedido)(i - 1);
}
