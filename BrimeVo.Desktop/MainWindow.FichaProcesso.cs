/*
 * Shows modal messages and builds the detail card for one process. The IDialogos interface lists
 * the four dialogs that the screen asks the window for, and MainWindow declares that it implements
 * them. AvisarAsync builds a one-button message box and waits until it closes.
 * ConstruirFichaProcesso returns a new control tree on every call: a header followed by seven
 * tabs. Every value in that tree comes from a binding by property name, so it resolves against the
 * data context the card inherits. InitializeComponent hosts the card in a ContentControl whose
 * template is typed for DetalheViewModel, so each control reads from the selected Detalhe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using BrimeVo.Processos;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrimeVo.Desktop
{
    /// <summary>Diálogos que o ecrã pede ao shell (a janela é o dono das janelas filhas).</summary>
    public interface IDialogos
    {
        /// <summary>
        /// The nullable string result lets the implementation return null when no path comes back.
        /// The titulo argument is passed through as the dialog's title text.
        /// </summary>
        Task<string?> EscolherPasta(string titulo);
        Task<string?> EscolherExcel();
        Task<string?> EscolherPedido();
        /// <summary>
        /// The bool result matches how ImportacaoWindow closes: true after Importar has applied the
        /// rows, and false on Cancelar or when the window is closed.
        /// </summary>
        Task<bool> MostrarImportacao(ImportacaoViewModel vm);
    }

    public partial class MainWindow : Window, IDialogos
    {
        /// <summary>
        /// The message box is 480 wide and grows to fit the text. It cannot be resized, and its
        /// title always carries the "GPLtecProcessos - " prefix. When no etiqueta is given, the
        /// button reads "OK".
        /// </summary>
        public async Task AvisarAsync(string titulo, string texto, string etiqueta = "OK")
        {
            var box = new Window
            {
                Title = "GPLtecProcessos - " + titulo,
                Width = 480, SizeToContent = SizeToContent.Height, CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#F7F9FB"),
                Content = new StackPanel
                {
                    Margin = new Avalonia.Thickness(22), Spacing = 12,
                    Children = { new TextBlock { Text = titulo, FontWeight = FontWeight.Bold, FontSize = 15 },
                                 new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#39475A") },
                                 new Button { Content = etiqueta, Classes = { "primario" }, HorizontalAlignment = HorizontalAlignment.Right }
                               }
                }
            };
            // The button is found by its position, not by a name. It must stay the third child of
            // the StackPanel, because reordering the Children initializer would break this cast or
            // pick the wrong control.
            var btn = (Button)((StackPanel)box.Content).Children[2];
            // The click closes the box without a result, which ends the awaited ShowDialog.
            // Closing from the title bar ends it the same way.
            btn.Click += (_, _) => box.Close();
            // Passing this as the owner makes the box modal over the main window, and CenterOwner
            // uses that owner for placement. The awaiting caller resumes only after the box has
            // closed.
            await box.ShowDialog(this);
        }

        // === Ficha do processo ==========================================
        private Control ConstruirFichaProcesso()
        {
            // Gives a field label the "rotulo" style class and places it in a cell of the grid
            // below. Every label goes in an even row, directly above its field.
            TextBlock Rotulo(string texto, int linha, int coluna) => new TextBlock
                { Classes = { "rotulo" }, Text = texto, [Grid.RowProperty] = linha, [Grid.ColumnProperty] = coluna };
            // Gives a TextBox a Text binding on the named path and places it in the cell below its
            // label. Avalonia binds TextBox.Text two-way by default, so edits flow back to the
            // data context.
            TextBox Campo(string caminho, int linha, int coluna) => new TextBox
                { [!TextBox.TextProperty] = new Binding(caminho), [Grid.RowProperty] = linha, [Grid.ColumnProperty] = coluna };
            // The choice is bound as SelectedIndex, not as the selected item, so the data context
            // holds a position in the items list. For example, Espaco is an index into Espacos,
            // and Estado is an index into Estados.
            ComboBox Lista(string itens, string indice, int linha, int coluna) => new ComboBox
            {
                [!ComboBox.ItemsSourceProperty] = new Binding(itens), [!ComboBox.SelectedIndexProperty] = new Binding(indice),
                HorizontalAlignment = HorizontalAlignment.Stretch, [Grid.RowProperty] = linha, [Grid.ColumnProperty] = coluna
            };

            // The button is docked Right before the StackPanel is added, so the StackPanel fills
            // the rest of the line. The third line, ClasseAviso, is shown in the warning colour
            // only when that text is neither null nor empty.
            var cabecalho = new Border
            {
                [DockPanel.DockProperty] = Dock.Top,
                Padding = new Avalonia.Thickness(14, 10), BorderBrush = Brush.Parse("#E2E8F0"), BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                Child = new DockPanel
                {
                    Children =
                    {
                        new Button { [DockPanel.DockProperty] = Dock.Right, Content = "Abrir pasta do processo",
                                     [!Button.CommandProperty] = new Binding("AbrirPastaCommand") },
                        new StackPanel
                        {
                            Children =
                            {
                                new TextBlock { [!TextBlock.TextProperty] = new Binding("Designacao"), FontSize = 18, FontWeight = FontWeight.Bold },
                                new TextBlock { [!TextBlock.TextProperty] = new Binding("ClasseTexto"), Foreground = Brush.Parse("#1E4A8A") },
                                new TextBlock { [!TextBlock.TextProperty] = new Binding("ClasseAviso"), Foreground = Brush.Parse("#B45309"),
                                                [!IsVisibleProperty] = new Binding("ClasseAviso") { Converter = StringConverters.IsNotNullOrEmpty } }
                            }
                        }
                    }
                }
            };

            // The "*,12,*" columns give two equal halves with a fixed 12-unit gap between them.
            // Fields use only columns 0 and 2. The twelve Auto rows pair up as a label on an even
            // row and its field on the next odd row. For example, Morada sits on rows 6 and 7 of
            // column 0, and Concelho sits on the same rows of column 2.
            var grelha = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
                Children =
                {
                    Rotulo("Nº ref. do gabinete", 0, 0), Campo("RefProjetista", 1, 0),
                    Rotulo("Nº ref. da Entidade Adjudicante", 0, 2), Campo("RefAdjudicante", 1, 2),
                    Rotulo("Projeto / Cliente Final", 2, 0), Campo("Designacao", 3, 0),
                    Rotulo("Entidade Adjudicante (quem encomenda)", 2, 2), Campo("EntidadeAdjudicante", 3, 2),
                    Rotulo("Tipo (Granel, Canalizado…)", 4, 0), Campo("Tipo", 5, 0),
                    Rotulo("Espaço", 4, 2), Lista("Espacos", "Espaco", 5, 2),
                    Rotulo("Morada", 6, 0), Campo("Morada", 7, 0),
                    Rotulo("Concelho", 6, 2), Campo("Concelho", 7, 2),
                    Rotulo("Entidade licenciadora (como escrita)", 8, 0), Campo("EntidadeLicenciadora", 9, 0),
                    Rotulo("Responsável", 8, 2), Campo("Responsavel", 9, 2),
                    Rotulo("Estado do Processo", 10, 0), Lista("Estados", "Estado", 11, 0)
                }
            };
            // The "À espera de" label fills cell 10/2, beside Estado. Its IsVisible is set as a
            // binding after the helper has returned the control.
            var esperaRotulo = Rotulo("À espera de", 10, 2);
            esperaRotulo[!IsVisibleProperty] = new Binding("EPendente");
            grelha.Children.Add(esperaRotulo);
            // The list binds IsVisible to the same EPendente property as its label, so the two
            // always appear and disappear together.
            var esperaLista = Lista("PendentesDe", "PendenteDe", 11, 2);
            esperaLista[!IsVisibleProperty] = new Binding("EPendente");
            grelha.Children.Add(esperaLista);

            // In the Dados tab, the grid, the multi-line Contactos box, the Guardar bar and the
            // Origem line share one StackPanel. That panel is capped at 760 wide and scrolls as a
            // whole. EstadoGuardar is shown beside the Guardar button that runs GuardarCommand.
            var tabDados = new TabItem
            {
                Header = "Dados",
                Content = new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        Spacing = 2, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left,
                        Children =
                        {
                            grelha,
                            new TextBlock { Classes = { "rotulo" }, Text = "Contactos" },
                            new TextBox { [!TextBox.TextProperty] = new Binding("Contactos"), AcceptsReturn = true, Height = 60, TextWrapping = TextWrapping.Wrap },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Avalonia.Thickness(0, 10, 0, 0),
                                Children =
                                {
                                    new Button { Classes = { "primario" }, Content = "Guardar", [!Button.CommandProperty] = new Binding("GuardarCommand") },
                                    new TextBlock { [!TextBlock.TextProperty] = new Binding("EstadoGuardar"), VerticalAlignment = VerticalAlignment.Center, Classes = { "mudo" } }
                                }
                            },
                            new TextBlock { [!TextBlock.TextProperty] = new Binding("Origem"), Classes = { "mudo" }, FontSize = 11,
                                            Margin = new Avalonia.Thickness(0, 8, 0, 0) }
                        }
                    }
                }
            };

            // The Instalação tab lists Recipientes through the ModeloRecipiente template. It
            // offers one button to add a recipient and one to save and recompute the class. Below
            // them, the help text states the capacity thresholds, which apply to the sum of all
            // recipients and not to each recipient on its own.
            var tabInstalacao = new TabItem
            {
                Header = "Instalação",
                Content = new StackPanel
                {
                    Spacing = 6, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        new TextBlock { Classes = { "titulo" }, Text = "Recipientes (capacidade de cada um)" },
                        new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Recipientes"), ItemTemplate = ModeloRecipiente() },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal, Spacing = 8,
                            Children =
                            {
                                new Button { Content = "Acrescentar recipiente", [!Button.CommandProperty] = new Binding("AcrescentarRecipienteCommand") },
                                new Button { Classes = { "primario" }, Content = "Guardar e calcular a Classe",
                                             [!Button.CommandProperty] = new Binding("GuardarRecipientesCommand") }
                            }
                        },
                        new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap, Classes = { "mudo" }, FontSize = 12, Margin = new Avalonia.Thickness(0, 8, 0, 0),
                            Text = "A Classe conta a capacidade global (soma de todos os recipientes), pela mesma regra da plataforma: B1 < 1,5 m³ · B2 < 4,5 · A1 < 22,2 · A2 até 50 · Geral acima de 50 (DGEG) · garrafas A3 a partir de 0,52 m³."
                        },
                        new Border
                        {
                            Classes = { "anuncio" }, Margin = new Avalonia.Thickness(0, 6, 0, 0),
                            Child = new DockPanel
                            {
                                Children =
                                {
                                    new Button
                                    {
                                        // The indexer path Calculos[0] passes the first entry of
                                        // Calculos to AbrirCalculoCommand as its parameter.
                                        // Calculos is the same collection that the Cálculos tab
                                        // lists through ModeloCalculo.
                                        [DockPanel.DockProperty] = Dock.Right, Classes = { "primario" }, Content = "Ver cálculos ↗",
                                        [!Button.CommandProperty] = new Binding("AbrirCalculoCommand"),
                                        [!Button.CommandParameterProperty] = new Binding("Calculos[0]"),
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new TextBlock
                                    {
                                        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 10, 0),
                                        Text = "Vaporização, distâncias de segurança e Rede de Gás com memória de cálculo: no GPLtec, com estes recipientes (separador «Cálculos»)."
                                    }
                                }
                            }
                        }
                    }
                }
            };

            // Each entity's request status comes from Pedidos and is drawn with
            // LinhaEntidadeTemplate. The grey line underneath spells out the order the statuses
            // move through.
            var tabPedidos = new TabItem
            {
                Header = "Pedidos",
                Content = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Classes = { "titulo" }, Text = "Estado do Pedido por entidade" },
                        new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Pedidos"), ItemTemplate = LinhaEntidadeTemplate },
                        new TextBlock { Classes = { "mudo" }, FontSize = 12, Text = "Por entregar → Entregue → Em consulta → Deferido / Indeferido / Arquivado." }
                    }
                }
            };

            // The template ignores the DocumentoVm it receives and builds each row with
            // Modelos.LinhaPendencia(null). Each row therefore depends on the DataContext that
            // Avalonia sets to the item.
            var tabDocumentos = new TabItem
            {
                Header = "Documentos",
                Content = new DockPanel
                {
                    Children =
                    {
                        new StackPanel
                        {
                            // The top heading and the bottom bar are docked before the
                            // ScrollViewer is added, so the list, as the last child, takes the
                            // remaining height. The bottom bar holds the via combo box (Vias,
                            // indexed by ViaNovoDocumento), the NovoDocumento text box and the
                            // Acrescentar button.
                            [DockPanel.DockProperty] = Dock.Top, Spacing = 4,
                            Children = { new TextBlock { Classes = { "titulo" }, [!TextBlock.TextProperty] = new Binding("PendentesDocumentos") } }
                        },
                        new StackPanel
                        {
                            [DockPanel.DockProperty] = Dock.Bottom, Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0),
                            Children =
                            {
                                new ComboBox { [!ComboBox.ItemsSourceProperty] = new Binding("Vias"),
                                               [!ComboBox.SelectedIndexProperty] = new Binding("ViaNovoDocumento"), Width = 170 },
                                new TextBox { [!TextBox.TextProperty] = new Binding("NovoDocumento"), Watermark = "Outro documento deste processo", Width = 380 },
                                new Button { Content = "Acrescentar", [!Button.CommandProperty] = new Binding("AcrescentarDocumentoCommand") }
                            }
                        },
                        new ScrollViewer
                        {
                            Content = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Documentos"), ItemTemplate = new FuncDataTemplate<DocumentoVm>((_, _) => (Control)Modelos.LinhaPendencia(null)) }
                        }
                    }
                }
            };

            // Uses the same docked layout as Documentos. Notas are drawn with
            // Modelos.LinhaOcorrencia(null), which ignores its Nota item and relies on the item
            // becoming the DataContext of the row.
            var tabNotas = new TabItem
            {
                Header = "Notas",
                Content = new DockPanel
                {
                    Children =
                    {
                        new StackPanel
                        {
                            // The note box accepts line breaks and wraps its text, so it can grow
                            // taller. The Acrescentar button is aligned to the top, so it stays
                            // level with the first line as the box grows.
                            [DockPanel.DockProperty] = Dock.Bottom, Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0),
                            Children =
                            {
                                new TextBox { [!TextBox.TextProperty] = new Binding("NovaNota"), Watermark = "Nova nota (fica com data e autor, não se apaga)",
                                              Width = 560, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap },
                                new Button { Classes = { "primario" }, Content = "Acrescentar", [!Button.CommandProperty] = new Binding("AcrescentarNotaCommand"),
                                             VerticalAlignment = VerticalAlignment.Top }
                            }
                        },
                        new ScrollViewer
                        {
                            Content = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Notas"), ItemTemplate = new FuncDataTemplate<Nota>((_, _) => (Control)Modelos.LinhaOcorrencia(null)) }
                        }
                    }
                }
            };

            // In the Cálculos tab, DadosParaCalculo is shown in a SelectableTextBlock so the text
            // can be selected and copied. The doubled underscore in the "Abrir 2__Projeto" label
            // is shown as a single underscore, because Avalonia reads a single one as an access
            // key marker.
            var tabCalculos = new TabItem
            {
                Header = "Cálculos",
                Content = new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        Spacing = 6, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left,
                        Children =
                        {
                            new TextBlock { Classes = { "titulo" }, Text = "Cálculos deste processo no GPLtec" },
                            new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap, Classes = { "mudo" }, FontSize = 12,
                                Text = "O GPLtec Processos acompanha o processo; os cálculos de engenharia fazem-se na plataforma GPLtec, conferidos com as normas e com memória de cálculo em PDF. Abra a ferramenta no browser, use os dados abaixo e guarde o PDF em 2_Projeto. Este programa não envia nada."
                            },
                            new TextBlock { Classes = { "rotulo" }, Text = "Dados para os cálculos (selecione e copie)" },
                            new Border
                            {
                                Background = Brush.Parse("#F8FAFC"), BorderBrush = Brush.Parse("#D1DAE6"), BorderThickness = new Avalonia.Thickness(1),
                                CornerRadius = new Avalonia.CornerRadius(6), Padding = new Avalonia.Thickness(10),
                                Child = new SelectableTextBlock { [!SelectableTextBlock.TextProperty] = new Binding("DadosParaCalculo"),
                                                                  TextWrapping = TextWrapping.Wrap, FontSize = 12 }
                            },
                            new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Calculos"), Margin = new Avalonia.Thickness(0, 6, 0, 0),
                                               ItemTemplate = ModeloCalculo },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 6, 0, 0),
                                Children =
                                {
                                    new Button { Content = "Abrir 2__Projeto", [!Button.CommandProperty] = new Binding("AbrirProjetoCommand") },
                                    new TextBlock { Classes = { "mudo" }, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                                                    Text = "Sem conta? Os planos do GPLtec começam no Gabinete — peça acesso na página de entrada." }
                                }
                            }
                        }
                    }
                }
            };

            // The Histórico tab lists the Historico entries through ModeloAlteracao inside a
            // scroll area.
            var tabHistorico = new TabItem
            {
                Header = "Histórico",
                Content = new ScrollViewer
                {
                    Content = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Historico"), ItemTemplate = ModeloAlteracao }
                }
            };

            // The outer card keeps the "cartao" style but sets Padding to 0. The header docks to
            // the top, and the TabControl, as the last child of the DockPanel, fills the rest.
            // Tabs appear in the order given here, starting with Dados.
            return new Border
            {
                Classes = { "cartao" }, Padding = new Avalonia.Thickness(0),
                Child = new DockPanel
                {
                    Children =
                    {
                        cabecalho,
                        new TabControl
                        {
                            Padding = new Avalonia.Thickness(14, 4),
                            Items = { tabDados, tabInstalacao, tabPedidos, tabDocumentos, tabNotas, tabCalculos, tabHistorico }
                        }
                    }
                }
            };
        }
    }
}
