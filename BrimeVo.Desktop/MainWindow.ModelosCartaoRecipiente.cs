/*
 * Builds two list templates in code, and each call to either method returns a new template.
 * ModeloCartao renders a card for MainViewModel: a heading, a wrapped explanatory paragraph, an
 * inner ItemsControl that shows each entry of the Calculos list as one bullet line of runs ("•
 * Titulo — Descricao"), and a button bound straight to AbrirNordeRioCommand on that view model.
 * ModeloRecipiente lays out one RecipienteVm as a horizontal strip: a type picker, a quantity box
 * limited to whole numbers from 1 to 500, and a capacity box from 0 to 500 in 0.5 steps. Its
 * remove button takes RetirarRecipienteCommand from the nearest ItemsControl's data context and
 * passes the row as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

/// <summary>
/// Main window.
/// </summary>
public partial class MainWindow : Window, IDialogos
{
    /// <summary>O cartão do NordeRio: os cálculos que lá se fazem e o botão que abre a plataforma.</summary>
    private static IDataTemplate ModeloCartao() => new FuncDataTemplate<MainViewModel>((_, _) => new Border
    {
        Classes = { "anuncio" },
        Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Cálculos de engenharia no NordeRio", FontWeight = FontWeight.Bold, FontSize = 15 },
                new TextBlock
                {
                    Classes = { "mudo" }, TextWrapping = TextWrapping.Wrap,
                    Text = "Este programa é gratuito e não calcula: os cálculos ficam na plataforma NordeRio, conferidos com as normas e com memória de cálculo em PDF pronta para o processo.",
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Calculos"),
                    ItemTemplate = new FuncDataTemplate<CalculoOnline>((_, _) => new TextBlock
                    {
                        Margin = new Thickness(0, 2),
                        Inlines =
                        {
                            new Run("• "),
                            new Run { FontWeight = FontWeight.SemiBold, [!Run.TextProperty] = new Binding("Titulo") },
                            new Run(" — "),
                            new Run { [!Run.TextProperty] = new Binding("Descricao") },
                        },
                    }),
                },
                new Button
                {
                    Classes = { "primario" }, Content = "Conhecer o NordeRio ↗", Margin = new Thickness(0, 4, 0, 0),
                    [!Button.CommandProperty] = new Binding("AbrirNordeRioCommand"),
                },
            },
        },
    });

    /// <summary>Uma linha de recipientes: tipologia, quantidade × capacidade e o botão que a retira.</summary>
    private static IDataTemplate ModeloRecipiente() => new FuncDataTemplate<RecipienteVm>((_, _) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 3),
        Children =
        {
            new ComboBox
            {
                // The fixed widths of the combo box and the two number boxes keep the columns
                // lined up across rows, because each row is its own horizontal stack. The selected
                // index is bound to Tipologia, so that value is a position in the bound Tipologias
                // list and only means something relative to that list's order.
                Width = 150,
                [!ItemsControl.ItemsSourceProperty] = new Binding("Tipologias"),
                [!SelectingItemsControl.SelectedIndexProperty] = new Binding("Tipologia"),
            },
            new NumericUpDown { Minimum = 1, Maximum = 500, Increment = 1, FormatString = "0", Width = 120, [!NumericUpDown.ValueProperty] = new Binding("Quantidade") },
            new TextBlock { Text = "×", VerticalAlignment = VerticalAlignment.Center },
            new NumericUpDown { Minimum = 0, Maximum = 500, Increment = 0.5m, FormatString = "0.###", Width = 140, [!NumericUpDown.ValueProperty] = new Binding("Capacidade") },
            new TextBlock { Text = "m³", VerticalAlignment = VerticalAlignment.Center },
            new Button
            {
                Content = "Retirar",
                // The row's data context is the container; the command is the detail's, on the
                // nearest ItemsControl, and the row is its parameter.
                [!Button.CommandProperty] = new Binding("DataContext.RetirarRecipienteCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                },
                [!Button.CommandParameterProperty] = new Binding(),
            },
        },
    });
}
