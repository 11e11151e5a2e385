/*
 * One editable request row for a Via. Its name comes from Nomes.De, Estado indexes
 * Opcoes.EstadosPedido, and both numbers may stay null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

/// <summary>Uma via do pedido — nome e estados vêm da enciclopédia.</summary>
public partial class PedidoVm : ObservableObject
{
    public Via Via { get; init; }
    public string Nome => Nomes.De(Via);
    public string[] Estados => Opcoes.EstadosPedido;

    [ObservableProperty] private int _estado;
    [ObservableProperty] private string? _numeroProcesso;
    [ObservableProperty] private string? _numeroAlvara;
}
