/*
 * One editable row of a container table. Tipologia is an index into the shared Opcoes.Tipologias
 * list, and quantity and capacity may be left empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrimeVo.Desktop;

/// <summary>
/// Uma linha da tabela de recipientes — os nomes saem da enciclopédia.
/// </summary>
public partial class RecipienteVm : ObservableObject
{
    public string[] Tipologias => Opcoes.Tipologias;

    [ObservableProperty] private int _tipologia;
    [ObservableProperty] private decimal? _quantidade;
    [ObservableProperty] private decimal? _capacidade;
}
