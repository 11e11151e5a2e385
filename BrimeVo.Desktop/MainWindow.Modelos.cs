/*
 * Builds the two row layouts in code, each returning the root panel of a new control tree for one
 * list item. Every value is bound by property name to the row's data context, so a document row
 * needs Texto, Via, Etiqueta, Entregue and PodeRetirar. A note needs only Quando, Autor and
 * Texto.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace BrimeVo.Desktop;

public partial class MainWindow : Window, IDialogos
{
    private static partial class Modelos
    {
        // Linha de pendência: botão de retirada, etiqueta, via e marcação com o texto.
        public static object LinhaPendencia(IServiceProvider? provedor)
        {
            var linha = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

            var retirar = new Button { Content = "Retirar" };
            // A DockPanel places children in the order they are added, so the right-docked button
            // goes in first to take the far right edge, and the label then sits just to its left.
            DockPanel.SetDock(retirar, Dock.Right);
            retirar.Bind(Visual.IsVisibleProperty, new Binding("PodeRetirar"));
            // Comando do DetalheViewModel do ItemsControl que contém a linha.
            retirar.Bind(Button.CommandProperty, new Binding("DataContext.RetirarDocumentoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // An empty binding yields the row's own data context, so the command receives the item
            // being removed.
            retirar.Bind(Button.CommandParameterProperty, new Binding());
            linha.Children.Add(retirar);

            var etiqueta = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            DockPanel.SetDock(etiqueta, Dock.Right);
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
            etiqueta.Classes.Add("mudo");
            linha.Children.Add(etiqueta);

            // The fixed width of 120 keeps the via column the same on every row, so the texts
            // line up.
            var via = new TextBlock
            {
                FontSize = 11,
                Width = 120,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(via, Dock.Left);
            via.Bind(TextBlock.TextProperty, new Binding("Via"));
            via.Classes.Add("mudo");
            linha.Children.Add(via);

            var marca = new CheckBox();
            marca.Bind(CheckBox.IsCheckedProperty, new Binding("Entregue"));
            var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
            marca.Content = texto;
            // Added last with no dock, the check box fills the space left between the via and the
            // label, and its text wraps there.
            linha.Children.Add(marca);

            return linha;
        }

        // Linha de ocorrência: cabeçalho "data · autor" e o texto abaixo.
        public static object LinhaOcorrencia(IServiceProvider? provedor)
        {
            var painel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };

            var cabecalho = new TextBlock { FontSize = 11 };
            cabecalho.Classes.Add("mudo");
            var data = new Run();
            data.Bind(Run.TextProperty, new Binding("Quando"));
            cabecalho.Inlines!.Add(data);
            // A plain run between the two bound runs puts the separator into the single header
            // line.
            cabecalho.Inlines.Add(new Run(" · "));
            var autor = new Run();
            autor.Bind(Run.TextProperty, new Binding("Autor"));
            cabecalho.Inlines.Add(autor);
            painel.Children.Add(cabecalho);

            var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
            painel.Children.Add(texto);

            return painel;
        }
    }
}
