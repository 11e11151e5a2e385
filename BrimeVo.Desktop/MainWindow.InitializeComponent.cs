/*
 * Builds the main window in code, binding each control by property name to the data context.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrimeVo.Desktop;

public partial class MainWindow : Window, IDialogos
{
    /// <summary>
    /// The card template is stored in Resources first, because the setup pane later reads it back
    /// from there by key.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "BrineRen — Processos de Licenciamento";
        Width = 1280;
        Height = 820;
        MinWidth = 900;
        MinHeight = 600;
        Background = new SolidColorBrush(Color.FromRgb(240, 244, 248));
        Resources["CartaoNordeRio"] = ModeloCartao();

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = "BrineRen", Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 16 });
        stack.Children.Add(new TextBlock { Text = "gratuito · offline · os dados ficam no seu PC", Foreground = new SolidColorBrush(Color.FromRgb(169, 193, 230)), FontSize = 11 });

        var right = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, [DockPanel.DockProperty] = Dock.Right };
        var btnCalcWeb = new Button { Classes = { "norderio" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("AbrirNordeRioCommand") };
        ToolTip.SetTip(btnCalcWeb, "Vaporização, distâncias, Rede de Gás e memórias de cálculo na plataforma NordeRio (abre no browser)");
        btnCalcWeb.Content = new TextBlock { Inlines = new InlineCollection { new Run("Cálculos no NordeRio") { FontWeight = FontWeight.SemiBold }, new Run("  ↗") } };
        right.Children.Add(btnCalcWeb);
        right.Children.Add(new TextBlock { Text = "Quem trabalha:", Foreground = new SolidColorBrush(Color.FromRgb(219, 234, 254)), VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(8, 0, 0, 0) });
        right.Children.Add(new TextBox { Width = 160, [!TextBox.TextProperty] = new Avalonia.Data.Binding("Autor") });
        var botoes = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(24, 0, 0, 0) }.Also(p => {
            p.Children.Add(new Button { Content = "Pasta do gabinete…", Classes = { "topo" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("EscolherPastaCommand") });
            p.Children.Add(new Button { Content = "Abrir pasta", Classes = { "topo" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("AbrirPastaGabineteCommand"), [!IsEnabledProperty] = new Avalonia.Data.Binding("TemGabinete") });
            p.Children.Add(new Button { Content = "Novo processo", Classes = { "topo" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("NovoProcessoCommand"), [!IsEnabledProperty] = new Avalonia.Data.Binding("TemGabinete") });
            p.Children.Add(new Button { Content = "Importar Excel…", Classes = { "topo" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("ImportarExcelCommand"), [!IsEnabledProperty] = new Avalonia.Data.Binding("TemGabinete") });
            p.Children.Add(new Button { Content = "Importar pedido…", Classes = { "topo" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("ImportarPedidoCommand"), [!IsEnabledProperty] = new Avalonia.Data.Binding("TemGabinete") }.Also(b => ToolTip.SetTip(b, "Um Pedido de Processo aceite e descarregado no NordeRio (.zip)")));
        });

        var dock = new DockPanel();
        var top = new Border { Background = new SolidColorBrush(Color.FromRgb(30, 74, 138)), Padding = new Avalonia.Thickness(14, 8), [DockPanel.DockProperty] = Dock.Top, Child = new DockPanel { LastChildFill = true }.Also(t => { t.Children.Add(stack); t.Children.Add(right); t.Children.Add(botoes); }) };
        dock.Children.Add(top);
        var barra = new Border { Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)), Padding = new Avalonia.Thickness(12, 4), [DockPanel.DockProperty] = Dock.Bottom };
        barra.Child = new DockPanel { LastChildFill = true }.Also(p => {
            p.Children.Add(new TextBlock { [DockPanel.DockProperty] = Dock.Right, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 420, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("PastaTexto") });
            p.Children.Add(new TextBlock { FontSize = 12, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Mensagem") });
        });
        dock.Children.Add(barra);
        var split = new Grid { Margin = new Avalonia.Thickness(12) };
        split.ColumnDefinitions = new ColumnDefinitions("380,*");
        var esq = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 12, 0) };
        esq.Children.Add(new StackPanel { [DockPanel.DockProperty] = Dock.Top, Spacing = 6, Margin = new Avalonia.Thickness(0, 0, 0, 8) }.Also(p => {
            p.Children.Add(new TextBox { Watermark = "Procurar referência, projeto, concelho…", [!TextBox.TextProperty] = new Avalonia.Data.Binding("Procura") });
            p.Children.Add(new DockPanel().Also(d => {
                d.Children.Add(new TextBlock { [DockPanel.DockProperty] = Dock.Right, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Classes = { "mudo" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Contagem") });
                d.Children.Add(new ComboBox { Width = 220, [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Filtros"), [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty] = new Avalonia.Data.Binding("Filtro") });
            }));
        }));
        var card = new Border { Classes = { "cartao" }, Padding = Avalonia.Thickness.Parse("0") };
        card.Child = new ListBox { Background = Brushes.Transparent, ItemTemplate = new FuncDataTemplate<ProcessoItem>((_, _) => ConstruirModeloItem()), [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Processos"), [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = new Avalonia.Data.Binding("Selecionado") };
        esq.Children.Add(card);
        split.Children.Add(esq);
        var direita = new Panel { [Grid.ColumnProperty] = 1 };
        direita.Children.Add(new StackPanel { Spacing = 12, MaxWidth = 820, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, [!IsVisibleProperty] = new Avalonia.Data.Binding("!TemGabinete") }.Also(p => {
            p.Children.Add(new Border { Classes = { "cartao" }, Child = new StackPanel { Spacing = 8 }.Also(b => {
                b.Children.Add(new TextBlock { Text = "Escolha a pasta do gabinete", FontSize = 18, FontWeight = FontWeight.Bold });
                b.Children.Add(new TextBlock { Text = "Uma pasta no seu computador (por exemplo D:\\Processos). Lá ficam a base processos.db e uma pasta por processo — 1_Cliente_Adjudicante a 7_Fotos. Funciona sem internet e sem conta: nada sai deste computador. Para fazer cópia de segurança, basta copiar essa pasta. Evite pastas de rede ou sincronizadas (OneDrive, Dropbox) abertas em dois PCs ao mesmo tempo.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "mudo" } });
                b.Children.Add(new Button { Content = "Escolher pasta…", Classes = { "primario" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("EscolherPastaCommand") });
            }) });
            p.Children.Add(new ContentControl { ContentTemplate = (IDataTemplate)Resources["CartaoNordeRio"], [!ContentControl.ContentProperty] = new Avalonia.Data.Binding() });
        }));
        direita.Children.Add(new TextBlock { Text = "Escolha um processo na lista, ou crie um novo.", Classes = { "mudo" }, Margin = new Avalonia.Thickness(8), [!IsVisibleProperty] = new Avalonia.Data.Binding("TemGabinete") });
        direita.Children.Add(new ContentControl { ContentTemplate = new FuncDataTemplate<DetalheViewModel>((_, _) => ConstruirFichaProcesso()), [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("Detalhe"), [!IsVisibleProperty] = new Avalonia.Data.Binding("Detalhe") { Converter = ObjectConverters.IsNotNull } });
        split.Children.Add(direita);
        dock.Children.Add(split);
        Content = dock;
    }
}

/// <summary>
/// InitializeComponent uses Also to fill nested panels inside one expression. For example, the top
/// bar's DockPanel is created, the lambda adds stack, right and botoes in that order, and the same
/// panel becomes the Border's Child.
/// </summary>
internal static class Ext
{
    /// <summary>
    /// Runs f on o, then returns o, so children can be added inside an expression.
    /// </summary>
    public static T Also<T>(this T o, Action<T> f) { f(o); return o; }
}
