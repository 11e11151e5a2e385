/*
 * The preview of an Excel import, built in code and bound to an ImportacaoViewModel: the file, the
 * contracting entity written on every row, the summary and one line per row. Importar applies the
 * rows and closes with true; Cancelar, like closing the window, gives false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BrimeVo.Desktop;

public class ImportacaoWindow : Window
{
    /// <summary>A cor dos avisos, a mesma da lista de processos.</summary>
    private static readonly IBrush Aviso = new ImmutableSolidColorBrush(0xFFB45309);

    public ImportacaoWindow()
    {
        Title = "Importar Excel de processos";
        Width = 860;
        Height = 620;
        MinWidth = 600;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(240, 244, 248));

        var importar = new Button { Content = "Importar", Classes = { "primario" } };
        importar.Click += (_, _) =>
        {
            ((ImportacaoViewModel)DataContext!).Aplicar();
            Close(true);
        };
        var cancelar = new Button { Content = "Cancelar" };
        cancelar.Click += (_, _) => Close(false);

        Content = new DockPanel
        {
            Margin = new Thickness(14),
            Children =
            {
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Top, Spacing = 2, Margin = new Thickness(0, 0, 0, 8),
                    Children =
                    {
                        new TextBlock { FontSize = 16, FontWeight = FontWeight.Bold, [!TextBlock.TextProperty] = new Binding("Ficheiro") },
                        new TextBlock { Classes = { "rotulo" }, Text = "Entidade Adjudicante (fica em todos os processos importados)" },
                        new TextBox { Width = 380, HorizontalAlignment = HorizontalAlignment.Left, [!TextBox.TextProperty] = new Binding("EntidadeAdjudicante") },
                        new TextBlock { Margin = new Thickness(0, 8, 0, 0), FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding("Resumo") },
                    },
                },
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Bottom, Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0),
                    Children = { cancelar, importar },
                },
                new Border
                {
                    Classes = { "cartao" },
                    Child = new ScrollViewer
                    {
                        Content = new ItemsControl { ItemTemplate = ModeloLinha, [!ItemsControl.ItemsSourceProperty] = new Binding("Itens") },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Uma linha da folha: título, nova / já existe, as classes e os avisos; a que tem a Classe a
    /// não bater certo fica na cor dos avisos.
    /// </summary>
    private static readonly FuncDataTemplate<LinhaImportacaoVm> ModeloLinha = new((linha, _) => new StackPanel
    {
        Margin = new Thickness(0, 3, 0, 5),
        Children =
        {
            new DockPanel
            {
                Children =
                {
                    new TextBlock { [DockPanel.DockProperty] = Dock.Right, FontSize = 12, Classes = { "mudo" }, [!TextBlock.TextProperty] = new Binding("Estado") },
                    new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("Titulo") },
                },
            },
            new TextBlock
            {
                FontSize = 12,
                Foreground = linha?.Diverge == true ? Aviso : new ImmutableSolidColorBrush(0xFF1E4A8A),
                [!TextBlock.TextProperty] = new Binding("Classe"),
            },
            new TextBlock
            {
                FontSize = 12, Foreground = Aviso, TextWrapping = TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("Avisos"),
                [!IsVisibleProperty] = new Binding("Avisos") { Converter = StringConverters.IsNotNullOrEmpty },
            },
        },
    });
}
