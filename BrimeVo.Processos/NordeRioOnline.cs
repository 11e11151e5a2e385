/*
 * The NordeRio platform's calculations that the window offers as links: the platform's start page
 * and one address per calculation, all under the one address given here.
 */
namespace BrimeVo.Processos;

/// <summary>Um cálculo de engenharia feito na plataforma, com o endereço que o abre.</summary>
public sealed record CalculoOnline(string Titulo, string Descricao, Uri Endereco);

/// <summary>A plataforma NordeRio: a página de entrada e os cálculos que lá se fazem.</summary>
public static class NordeRioOnline
{
    public static readonly Uri Inicio = new("https://norderio.example/");

    /// <summary>An array, so that a window binding such as Calculos[0] can index it.</summary>
    public static readonly IReadOnlyList<CalculoOnline> Calculos = new CalculoOnline[]
    {
        new("Vaporização", "capacidade de vaporização dos recipientes para o consumo pedido", new(Inicio, "calculos/vaporizacao")),
        new("Distâncias de segurança", "afastamentos dos recipientes a edifícios, vias e limites", new(Inicio, "calculos/distancias-seguranca")),
        new("Rede de Gás", "dimensionamento da rede, perdas de carga e memória de cálculo", new(Inicio, "calculos/rede-gas")),
    };
}
