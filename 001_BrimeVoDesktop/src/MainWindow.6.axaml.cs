using Avalonia.Controls;
using BrimeVo.Licenciamento;
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

/// <summary>
/// Main window.
/// </summary>
public partial class MainWindow : Window, IDialogos
{
}
