/*
 * Defines the main window, which also implements IDialogos, and builds two list item templates in
 * code rather than markup. One shows a calculation with its title, text and an open button; the
 * other shows one change-history line as a single wrapped paragraph of runs. Both templates are
 * static, so every list that uses them shares the same definitions, and each row gets its data
 * only through bindings to the item it displays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BrimeVo.Desktop;

public partial class MainWindow : Window, IDialogos
{
    /// <summary>
    /// Fixed grey for the secondary parts of a history line (when and who), so the field name and
    /// values stand out.
    /// </summary>
    static readonly IBrush Cinzento = new ImmutableSolidColorBrush(0xFF64748B);

    /// <summary>Um cálculo da lista, com o botão que o abre.</summary>
    static readonly FuncDataTemplate<object> ModeloCalculo = new FuncDataTemplate<object>((_, _) => new Border
    {
        Classes = { "anuncio" },
        Margin = new Thickness(0, 3),
        Child = new DockPanel
        {
            Children =
            {
                new Button
                {
                    // The button sits on the right of the DockPanel. Its command is taken from the
                    // DataContext of the nearest ItemsControl ancestor, because the row's own
                    // DataContext is the calculation, not the object that owns
                    // AbrirCalculoCommand. The empty Binding passes the whole calculation as the
                    // parameter.
                    Classes = { "primario" },
                    Content = "Abrir ↗",
                    VerticalAlignment = VerticalAlignment.Center,
                    [DockPanel.DockProperty] = Dock.Right,
                    [!Button.CommandProperty] = new Binding("DataContext.AbrirCalculoCommand")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                    },
                    [!Button.CommandParameterProperty] = new Binding(),
                },
                new StackPanel
                {
                    Margin = new Thickness(0, 0, 10, 0),
                    Children =
                    {
                        new TextBlock
                        {
                            // The title is semi-bold above the wrapped, muted text; the 10-unit
                            // right margin keeps long text off the button.
                            FontWeight = FontWeight.SemiBold,
                            [!TextBlock.TextProperty] = new Binding("Titulo"),
                        },
                        new TextBlock
                        {
                            Classes = { "mudo" },
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("Descricao"),
                        },
                    },
                },
            },
        },
    });

    /// <summary>Uma linha do histórico: quando, quem, o campo e o valor antes e depois.</summary>
    static readonly FuncDataTemplate<object> ModeloAlteracao = new FuncDataTemplate<object>((_, _) => new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3),
        FontSize = 12,
        Inlines =
        {
            new Run { Foreground = Cinzento, [!Run.TextProperty] = new Binding("Quando") },
            new Run("  "),
            new Run { Foreground = Cinzento, [!Run.TextProperty] = new Binding("Autor") },
            new Run("  ·  "),
            new Run { FontWeight = FontWeight.SemiBold, [!Run.TextProperty] = new Binding("Campo") },
            new Run(": "),
            new Run { [!Run.TextProperty] = new Binding("Antes") },
            new Run("  →  "),
            new Run { [!Run.TextProperty] = new Binding("Depois") },
        },
    });
}
