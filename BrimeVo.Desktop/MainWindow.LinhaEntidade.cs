/*
 * Builds, in code, the row shown for each entity: a five-column grid whose name label, status
 * combo box and two text boxes bind to that item's own properties. The save button is the
 * exception: it takes its command from the enclosing ItemsControl's data context and passes the
 * row's item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrimeVo.Desktop;

public partial class MainWindow : Window, IDialogos
{
    /// <summary>
    /// One static template serves every row; the lambda builds a new grid each time Avalonia calls
    /// it for an item, and that grid's bindings resolve against the item.
    /// </summary>
    private static readonly FuncDataTemplate<object> LinhaEntidadeTemplate = new((item, _) => {
        // Each row is its own Grid, so the fixed 150 and 170 pixel widths keep name and status
        // lined up across rows; the two text boxes split the remaining width equally.
        Grid grid = new() {
            ColumnDefinitions = new ColumnDefinitions {
                new ColumnDefinition(150, GridUnitType.Pixel),
                new ColumnDefinition(170, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto)
            },
            Margin = new Thickness(0, 3, 0, 3)
        };

        TextBlock nome = new() {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(nome, 0);
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        grid.Children.Add(nome);

        ComboBox estado = new() {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(estado, 1);
        estado.Bind(ItemsControl.ItemsSourceProperty, new Binding("Estados"));
        // The selection is a position in the bound Estados list, so Estado only means
        // something relative to that list's order.
        estado.Bind(ComboBox.SelectedIndexProperty, new Binding("Estado"));
        grid.Children.Add(estado);

        TextBox numeroProcesso = new() {
            Watermark = "N.º do processo na entidade",
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(numeroProcesso, 2);
        numeroProcesso.Bind(TextBox.TextProperty, new Binding("NumeroProcesso"));
        grid.Children.Add(numeroProcesso);

        TextBox numeroAlvara = new() {
            Watermark = "N.º alvará / licença",
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(numeroAlvara, 3);
        numeroAlvara.Bind(TextBox.TextProperty, new Binding("NumeroAlvara"));
        grid.Children.Add(numeroAlvara);

        Button guardar = new() {
            Content = "Guardar"
        };
        Grid.SetColumn(guardar, 4);
        // The row's data context is the entity, not the window's view model, so the binding walks
        // up to the nearest ItemsControl and uses the command on its DataContext.
        guardar.Bind(Button.CommandProperty, new Binding("DataContext.GuardarPedidoCommand") {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less Binding passes the row's own data context, telling the shared command which
        // entity to save.
        guardar.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(guardar);

        return grid;
    });
}
