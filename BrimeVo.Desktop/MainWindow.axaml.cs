/*
 * Implements the dialogs the view model calls through IDialogos: pickers that each return one
 * chosen local path or null, and a modal import window that returns the user's confirmation.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace BrimeVo.Desktop;

public partial class MainWindow : Window, IDialogos
{
    public MainWindow()
    {
        InitializeComponent();
        // The window registers itself on each new view model, so dialog calls only work once a
        // MainViewModel is the data context; other context types are ignored.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm) vm.Dialogos = this;
        };
    }

    public async Task<string?> EscolherPasta(string titulo)
    {
        var opcoes = new FolderPickerOpenOptions { Title = titulo, AllowMultiple = false };
        var resultado = await StorageProvider.OpenFolderPickerAsync(opcoes);
        // An empty result means the picker was cancelled; TryGetLocalPath may also return null for
        // items without a local path.
        return resultado.Count > 0 ? resultado[0].TryGetLocalPath() : null;
    }

    public async Task<string?> EscolherExcel()
    {
        var opcoes = new FilePickerOpenOptions
        {
            Title = "Excel de processos do gabinete",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Excel (.xlsx)") { Patterns = new[] { "*.xlsx" } } }
        };
        var resultado = await StorageProvider.OpenFilePickerAsync(opcoes);
        return resultado.Count > 0 ? resultado[0].TryGetLocalPath() : null;
    }

    public async Task<string?> EscolherPedido()
    {
        var opcoes = new FilePickerOpenOptions
        {
            Title = "Pedido de Processo descarregado do NordeRio",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Pedido de Processo (.zip)") { Patterns = new[] { "*.zip" } } }
        };
        var resultado = await StorageProvider.OpenFilePickerAsync(opcoes);
        return resultado.Count > 0 ? resultado[0].TryGetLocalPath() : null;
    }

    public async Task<bool> MostrarImportacao(ImportacaoViewModel vm)
    {
        var janela = new ImportacaoWindow { DataContext = vm };
        // Awaits until the modal window closes; closing it without a result yields false.
        return await janela.ShowDialog<bool>(this);
    }
}
