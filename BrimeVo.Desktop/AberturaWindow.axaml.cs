using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using BrimeVo.Desktop;
using BrimeVo.Shared;
using BrimeVo.Licenciamento;
using BrimeVo.Processos;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;

namespace BrimeVo.Desktop
{
    public partial class MainWindow : Window, IDialogos
    {
        /// <summary>
        /// Shared by every dialog method: it is the DataContext, holds the open processes whose
        /// folders feed the recent list, and unloads them all when the window closes.
        /// </summary>
        private readonly ProcessosSwitcher _switcher = new();

        public MainWindow()
        {
            // Must run before the FindControl calls below, which find the named controls only once
            // the XAML tree is loaded.
            AvaloniaXamlLoader.Load(this);

            string versao = Versao.Versao.Texto;
            // The null-forgiving operator assumes the XAML defines a TextBlock named "Versao" (and
            // below "PieVersao" and "Rodape"); if one is missing this throws
            // NullReferenceException.
            this.FindControl<TextBlock>("Versao")!.Text = "GPLtecProcessos " + versao;
            this.FindControl<TextBlock>("PieVersao")!.Text =
                "GPLtecProcessos " + versao + "   ·   resultado indicativo para seleção/proposta - verificar com Projeto Licenciada "
                + DataStore.UserDataPath;
            this.FindControl<TextBlock>("Rodape")!.Text =
                "Cada processo é uma pasta (ficheiro valridor). A área de trabalho pode trazer processos do Gabinete.";

            DataContext = _switcher;
            // Both status callbacks look the TextBlock up on every call and do nothing if it is
            // absent; errors get the "Erro: " prefix, plain messages are shown as they are.
            _switcher.StatusErro = m => { var t = this.FindControl<TextBlock>("Status"); if (t != null) t.Text = "Erro: " + m; };
            _switcher.StatusMsg = m => { var t = this.FindControl<TextBlock>("Status"); if (t != null) t.Text = m; };

            // Initialisation waits for Loaded, so the window is on screen before the network
            // calls; the event does not wait for the async handler to finish.
            Loaded += async (_, _) => await InicializarAsync();
            // The switcher unloads every process before the window goes, whatever the reason for
            // closing.
            Closing += (_, _) => _switcher.DescarregarTudo();
        }

        /// <summary>
        /// Order matters: update check, then the sync hooks, then the session, so the hooks are
        /// already set when the switcher applies the session.
        /// </summary>
        private async Task InicializarAsync()
        {
            var acessos = new Acessos();
            // A null result means no update; any other string starts the warning text, which this
            // awaits before going on.
            string? av = await acessos.VerificarAtualizacaoAsync(Http.Ver);
            if (av != null) await AvisarAsync("Atualização de segurança disponível",
                av + " Descarregue o instalador no site e instale por cima da versão atual.");

            // Points the arbiter's page-data and project-apply callbacks at ArtefactoJson; the
            // apply method is synchronous, so Task.FromResult wraps its result into the Task the
            // hook expects.
            ArbiterSincronizacao.ObterDadosPaginaSync = ArtefactoJson.ObterDadosPaginaParaArbiter;
            ArbiterSincronizacao.AplicarDadosProjetoSync = (cod, payload) =>
                Task.FromResult(ArtefactoJson.AplicarDadosProjetoDoGabinete(cod, payload));

            // The session may be null (no credentials), and AplicarSessaoAsync gets it unchanged.
            await _switcher.AplicarSessaoAsync(await Http.AcessoOuNullAsync());
        }

        // === Diálogos ===================================================
        private async Task<IStorageFolder?> PastaParaAbrirAsync()
        {
            // The list order is the search priority: last folder used, the work folder, the
            // personal documents folder, then the fixed base folders added below.
            var candidatas = new List<string?>
            {
                DataStore.UltimaPasta,
                DataStore.PastaTrabalho,
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            };
            // For each base, the processes subfolder is added before the base itself, so a base
            // with that subfolder opens in the subfolder and the base is only the fallback.
            string[] basesOneDrive =
            {
                @"C:\OneDrive",
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\OneDrive",
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\OneDrive - Empresa Exemplo",
            };
            foreach (var b in basesOneDrive)
            {
                candidatas.Add(b + @"\GPLtecProcessos\Processos");
                candidatas.Add(b);
            }
            foreach (var c in candidatas)
            {
                // Stored folders can be null or blank when never set; they are skipped rather than
                // probed.
                if (string.IsNullOrWhiteSpace(c)) continue;
                // Exceptions from the existence check or the storage provider are swallowed, and
                // the loop moves on to the next candidate.
                try
                {
                    // The first existing folder wins; if TryGetFolderFromPathAsync then returns
                    // null, that null is returned and no later candidate is tried.
                    if (System.IO.Directory.Exists(c))
                        return await StorageProvider.TryGetFolderFromPathAsync(c);
                }
                catch { }
            }
            // Null lets callers pass no start location, so the picker uses its own default.
            return null;
        }

        /// <summary>
        /// Shows the start-up dialog modally and turns its Resultado into a path to open or create;
        /// null means nothing was chosen.
        /// </summary>
        public async Task<string?> AberturaAsync()
        {
            // Recent entries are the folders of the processes the switcher already holds; the
            // session flag only changes the dialog's hint text.
            var lista = new AberturaWindow(_switcher.Processos.Select(p => p.Folder).ToList(),
                                           DataStore.UltimaPasta, ProcessosSwitcher.SessaoEmPasta());
            var res = await lista.MostrarDialogoAsync<AberturaWindow.Resultado>(this);
            // Any kind not listed, Nenhum included, falls to default and yields null.
            switch (res.Tipo)
            {
                case AberturaTipo.NovoPedido:
                {
                    var selecionada = await FolderPicker.AsyncFolderPicker(this, await PastaParaAbrirAsync(),
                        "Escolher a pasta onde guardar o novo processo");
                    // Only the path is built, not created; for example a chosen "D:\Proc" and a
                    // suggested name "X" give "D:\Proc\X".
                    return selecionada != null ? selecionada + @"\" + ProcessosSwitcher.SugerirNomeProcesso() : null;
                }
                case AberturaTipo.Pasta:
                {
                    // A typed or selected path in the dialog takes priority; the picker appears
                    // only when that text is blank.
                    if (!string.IsNullOrWhiteSpace(res.Caminho)) return res.Caminho;
                    var pasta = await FolderPicker.AsyncFolderPicker(this, await PastaParaAbrirAsync(),
                        "Escolher uma pasta de processo");
                    return pasta ?? null;
                }
                case AberturaTipo.Arquivo:
                {
                    // Single selection, filtered to the two process file patterns, starting from
                    // the same candidate folder as the folder pickers.
                    var ficheiros = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "Abrir processo", AllowMultiple = false, SuggestedStartLocation = await PastaParaAbrirAsync(),
                        FileTypes = new[] { new FilePickerFileType("Processo GPLtec") { Patterns = new[] { "*.valridor", "*.zip" } } }
                    });
                    // Cancelling the picker gives an empty list, so the result is null.
                    return ficheiros.Count > 0 ? ficheiros[0].Path.LocalPath : null;
                }
                case AberturaTipo.Modelos:
                {
                    var pasta = await FolderPicker.AsyncFolderPicker(this, await PastaParaAbrirAsync(), "Escolher a pasta dos Modelos_DIT");
                    return pasta ?? null;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Same flow as the NovoPedido branch above, without the start-up dialog.
        /// </summary>
        public async Task<string?> NovoProcessoAsync()
        {
            var inicial = await PastaParaAbrirAsync();
            var selecionada = await FolderPicker.AsyncFolderPicker(this, inicial,
                "Escolher a pasta onde guardar o novo processo");
            if (selecionada == null) return null;
            return selecionada + @"\" + ProcessosSwitcher.SugerirNomeProcesso();
        }

        /// <summary>
        /// The dialog returns null on cancel; otherwise its fields go into DocEntrada in
        /// constructor order.
        /// </summary>
        public async Task<DocEntrada?> NovoDocumentoAsync()
        {
            var janela = new NovoDocumentoWindow();
            var r = await janela.MostrarDialogoAsync<NovoDocumentoWindow.Resultado?>(this);
            return r == null ? null : new DocEntrada(r.Tipo, r.Nome, r.Rotulo, r.Data,
                                                     r.Desig, r.Parte, r.Ref, r.Motivo, r.Notas);
        }
    }

    // === Janela de abertura =========================================
    public enum AberturaTipo { Nenhum, Pasta, Arquivo, NovoPedido, Modelos }

    public partial class AberturaWindow : Window
    {
        private readonly string? _inicial;
        /// <summary>
        /// Chooses the hint text and whether the request panel uses the authenticated endpoint or
        /// the public JSON list.
        /// </summary>
        private readonly bool _sessao;
        /// <summary>
        /// Assigned later in the constructor; the SelectionChanged handler that writes to it runs
        /// only after construction, when it is set.
        /// </summary>
        private TextBox _caminho = null!;

        /// <summary>
        /// Stays Nenhum with an empty path when the window closes without a choice, as Cancel does.
        /// </summary>
        public Resultado Resposta { get; private set; } = new(AberturaTipo.Nenhum, "");

        public AberturaWindow(IEnumerable<string> recentes, string? inicial = null, bool sessaoAtiva = false)
        {
            _inicial = inicial;
            _sessao = sessaoAtiva;
            Title = "GPLtecProcessos - Processos";
            Width = 640; Height = 600; MinWidth = 520; MinHeight = 460;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brush.Parse("#F7F9FB");

            var recentesBox = new ListBox { Height = 240 };
            // Double-tap chooses Pasta with the path box text, which the selection handler below
            // has just filled.
            recentesBox.DoubleTapped += (_, _) => Escolher(AberturaTipo.Pasta);
            // Blank entries are dropped, so the Items count used to enable "Abrir este" counts
            // only real paths.
            foreach (var r in recentes.Where(r => !string.IsNullOrWhiteSpace(r))) recentesBox.Items.Add(r);
            // Copying the selection into the path box is what lets every Pasta choice pick up a
            // recent entry, since Escolher reads only that box.
            recentesBox.SelectionChanged += (_, _) => { if (recentesBox.SelectedItem is string s) _caminho.Text = s; };

            var esquerda = new StackPanel
            {
                Width = 280, MinWidth = 240, Margin = new Avalonia.Thickness(14, 12, 14, 12), Spacing = 8,
                Children =
                {
                    new Button { Content = "Abrir processo…", Classes = { "primario" }, MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
                                 Command = new RelayCommand(_ => Escolher(AberturaTipo.Pasta)) },
                    new Button { Content = "Seguir um processo do Gabinete", Classes = { "pequeno" }, MinHeight = 38,
                                 HorizontalAlignment = HorizontalAlignment.Stretch,
                                 Command = new RelayCommand(async _ => await Alargar(PainelGabineteAsync)) },
                    new Button { Content = "Novo pedido", MinHeight = 38, HorizontalAlignment = HorizontalAlignment.Stretch,
                                 Command = new RelayCommand(_ => Escolher(AberturaTipo.NovoPedido)) },
                    new Button { Content = "Processo recebido do cliente…", Classes = { "pequeno" }, MinHeight = 38,
                                 HorizontalAlignment = HorizontalAlignment.Stretch,
                                 Command = new RelayCommand(_ => Escolher(AberturaTipo.Arquivo)) },
                    new Button { Content = "Modelos de pré-projeto…", Classes = { "pequeno" }, MinHeight = 38,
                                 HorizontalAlignment = HorizontalAlignment.Stretch,
                                 Command = new RelayCommand(_ => Escolher(AberturaTipo.Modelos)) },
                    new Button { Content = "Plano, Precos & Componentes…", Classes = { "pequeno" }, MinHeight = 38,
                                 HorizontalAlignment = HorizontalAlignment.Stretch,
                                 Command = new RelayCommand(async _ => await ProcessosFerramentas.AbrirPlanoPrecosAsync(null)) },
                    new Border { Classes = { "separador" } },
                    new Border
                    {
                        Padding = new Avalonia.Thickness(10, 8), CornerRadius = new Avalonia.CornerRadius(6),
                        Background = Brush.Parse("#EEF4F8"), BorderBrush = Brush.Parse("#CFDBE6"), BorderThickness = new Avalonia.Thickness(1),
                        Child = new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = Brush.Parse("#46586A"),
                            Text = "A pasta escolhida passa a ser a PASTA OFICIAL deste processo: ficam lá as cópias do Gabinete, o estado e os trabalhos. "
                                 + (_sessao ? "Esta sessão (ligada ao Gabinete) fica temporária para não apagar o que já estava."
                                            : "Depois, «Seguir um processo do Gabinete» acompanha os pedidos do cliente.")
                        }
                    }
                }
            };

            var recentesPainel = new Border
            {
                Margin = new Avalonia.Thickness(4, 12, 14, 12), Padding = new Avalonia.Thickness(14), MinWidth = 320,
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children = { new TextBlock { Classes = { "rotulo" }, Text = "Recentes" }, recentesBox,
                                 new Button { Content = "Abrir este", IsEnabled = false, Tag = recentesBox,
                                              Command = new RelayCommand(_ => Escolher(AberturaTipo.Pasta)) }
                               }
                }
            };
            // "Abrir este" starts disabled; it is enabled here only if at least one recent path
            // was added, which is why this runs after the list is filled.
            foreach (var ch in recentesPainel.GetLogicalDescendants().OfType<Button>()) ch.IsEnabled = recentesBox.Items.Count > 0;

            var corpo = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { esquerda, recentesPainel }
            };
            // Places the recent panel in the star column; the left stack keeps the default column
            // 0 at its Auto width.
            Grid.SetColumn(recentesPainel, 1);

            // Created here, before it is added to the DockPanel below; as the last child it takes
            // the space the DockPanel leaves between Cancel and the right-docked button.
            _caminho = new TextBox { FontSize = 11.5 };
            Content = new DockPanel
            {
                Children =
                {
                    new Border
                    {
                        Classes = { "cartao" }, Padding = new Avalonia.Thickness(16, 12), Margin = new Avalonia.Thickness(0),
                        Child = new StackPanel { Children = { new TextBlock { Text = "Que processo queres abrir?", FontSize = 17, FontWeight = FontWeight.SemiBold },
                                                               new TextBlock { Classes = { "mudo" }, FontSize = 11.5,
                                                                   Text = "Um processo por pasta; a pasta leva o nome do processo; os componentes do cabecalho trazem o numero da proposta (ex. 480782_550078_GPLtec_Projeto_Licenciada)." } } }
                    },
                    new Border
                    {
                        Background = Brush.Parse("#FFFFFF"), BorderBrush = Brush.Parse("#D6DEE8"), BorderThickness = new Avalonia.Thickness(0, 1, 0, 1),
                        Padding = new Avalonia.Thickness(16, 8),
                        Child = new DockPanel
                        {
                            Children =
                            {
                                new Button { Content = "Cancelar", Classes = { "pequeno" }, Command = new RelayCommand(_ => Close()) },
                                new Button { Content = "Abrir este caminho", Classes = { "primario" }, [DockPanel.DockProperty] = Avalonia.Controls.Dock.Right,
                                           Command = new RelayCommand(_ => Escolher(AberturaTipo.Pasta)) },
                                _caminho
                            }
                        }
                    },
                    corpo
                }
            };
        }

        /// <summary>Acompanhar um pedido do cliente (pedidos da plataforma NumerosPedidos) sem abrir processo próprio.</summary>
        private async Task PainelGabineteAsync()
        {
            // Grows the window to at least 760x560 first; the fixed 880x680 below is set once the
            // new content is built.
            Width = Math.Max(Width, 760); Height = Math.Max(Height, 560);
            CenterOnOwner();
            var estado = new TextBlock { Classes = { "mudo" }, FontSize = 11.5 };
            var painel = new StackPanel { Spacing = 5 };
            // Local function shared by the first load and the "Actualizar a lista" button; it
            // clears the rows and rebuilds them each time.
            async Task actualizar()
            {
                painel.Children.Clear();
                System.Collections.Generic.List<PrePedido> lista;
                string fonte;
                // With a session the personal list comes from the authenticated endpoint; on
                // failure a red expiry message is shown, the rows stay cleared and the function
                // stops.
                if (_sessao)
                {
                    var r = await Http.MeusAsync("/api/pedidos/meus/");
                    if (!r.Ok) { estado.Text = "Sessão expirada — feche e volte a entrar com os acessos da QualaTo."; estado.Foreground = Brush.Parse("#A8231E"); return; }
                    // A JSON body that deserialises to null gives an empty list, so no rows and no
                    // exception.
                    lista = r.Json.DeserializeObject<System.Collections.Generic.List<PrePedido>>() ?? new();
                    fonte = "" ;
                }
                else
                {
                    // Without a session the public file is read; a null result also becomes an
                    // empty list.
                    lista = await Http.PublicoJsonAsync<System.Collections.Generic.List<PrePedido>>("pedidos.json") ?? new();
                    fonte = "Vista pública (os pedidos pessoais pedem a entrada com email e código). ";
                }
                // Highest request number first.
                foreach (var p in lista.OrderByDescending(p => p.seq)) painel.Children.Add(LinhaPedido(p));
                estado.Text = fonte + "Seguir um pedido = criar (ou reaproveitar) uma pasta do processo para os documentos que o cliente enviar — a pasta fica a acompanhar o pedido na plataforma.";
            }
            string fonteNota = "Pedidos";
            var input = new TextBox { Width = 220, FontSize = 12, Watermark = "Nº do pedido (ex. 560001)" };
            // Repeats the main choices, which still end the dialog through Escolher.
            var painelGeral = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Avalonia.Thickness(14),
                Children = { new StackPanel
                {
                    Margin = new Avalonia.Thickness(0, 0, 12, 0), Spacing = 8,
                    Children = { new Button { Content = "Abrir processo…", Command = new RelayCommand(_ => Escolher(AberturaTipo.Pasta)) },
                                 new Button { Content = "Novo pedido", Command = new RelayCommand(_ => Escolher(AberturaTipo.NovoPedido)) },
                                 new Button { Content = "Processo recebido do cliente…", Classes = { "pequeno" }, Command = new RelayCommand(_ => Escolher(AberturaTipo.Arquivo)) } }
                } }
            };
            // Holds the rows, the status line and the number box whose two buttons create or reuse
            // a folder for the typed request.
            var direita = new DockPanel
            {
                Children =
                {
                    new TextBlock { Classes = { "rotulo" }, Text = fonteNota },
                    painel,
                    estado,
                    new WrapPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0), ItemSpacing = 8, LineSpacing = 6,
                                    Children = { input,
                        new Button { Content = "Seguir este pedido", Classes = { "primario" }, Command = new RelayCommand(async _ => await DescarregarPedidoAsync(input.Text)) },
                        new Button { Content = "Seguir num processo já aberto…", Classes = { "pequeno" }, Command = new RelayCommand(async _ => await SeguirNumExistenteAsync(input.Text)) } } },
                    new Button { Margin = new Avalonia.Thickness(0, 4, 0, 0), Content = "Actualizar a lista", Classes = { "pequeno" },
                                 Command = new RelayCommand(async _ => await actualizar()) }
                }
            };
            Grid.SetColumn(direita, 1);
            // Replaces the whole window content; the original path box is no longer shown, so
            // Escolher from this panel reads whatever text it last held.
            Content = new ScrollViewer
            {
                Content = new DockPanel
                {
                    Children =
                    {
                        new Border { Classes = { "cartao" }, Padding = new Avalonia.Thickness(16, 12), Child = new TextBlock
                            { Text = "Pedidos vindos do cliente", FontSize = 17, FontWeight = FontWeight.SemiBold } },
                        painelGeral,
                        direita
                    }
                }
            };
            Width = 880; Height = 680;
            CenterOnOwner();
            // The list is fetched only after the panel is in place, so the status line can show a
            // failure.
            await actualizar();
        }

        /// <summary>
        /// Builds one row per request: title, summary, contact line, a download button for each
        /// file and a follow button, ending in a separator.
        /// </summary>
        private StackPanel LinhaPedido(PrePedido p)
        {
            var linha = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "Pedido " + p.seq + "   " + (p.estado ?? "?"), FontSize = 14, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = (p.proposta ? "Proposta n.º " : "Processo n.º ") + p.seq + " — " + (p.cliente ?? "?")
                                       + (string.IsNullOrWhiteSpace(p.local) ? "" : " — " + p.local), TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Classes = { "mudo" }, FontSize = 11.5,
                        Text = "Cliente: " + (p.nome ?? p.email) + "   " + (string.IsNullOrWhiteSpace(p.telefone) ? "" : "· " + p.telefone + "   ") + "· " + (p.email ?? "")
                            + (string.IsNullOrWhiteSpace(p.anexo) ? "" : "   · anexo: " + System.IO.Path.GetFileName(p.anexo)) }
                }
            };
            var acções = new WrapPanel { ItemSpacing = 6 };
            // A null file list gives no download buttons, only the follow button.
            foreach (var f in p.ficheiros ?? new System.Collections.Generic.List<PedidoFich>())
            {
                var b = new Button { Content = "Descarregar " + System.IO.Path.GetFileName(f.nome), Classes = { "pequeno" } };
                // Copied into locals so each button's handler keeps the URL and name of its own
                // file.
                var url = f.url; var nome = f.nome;
                // Saves under DocsDaAplicacao\pedidos as "P" + number + "_" + cleaned name, e.g.
                // request 560001 gives a file starting "P560001_"; the button text becomes
                // "Descarregado" or the error.
                b.Click += async (_, _) => { var g = await Http.DescarregarAsync(url,
                    System.IO.Path.Combine(DataStore.DocsDaAplicacao, "pedidos", "P" + p.seq + "_" + DataStore.LimparNomePasta(nome))); b.Content = g.Ok ? "Descarregado" : g.Erro; };
                acções.Children.Add(b);
            }
            var seguir = new Button { Content = "Seguir este pedido", Classes = { "pequeno" } };
            string rot = "Pedido " + p.seq + " — " + (p.cliente ?? p.email);
            seguir.Command = new RelayCommand(_ => Close("\u0001FOLLOW\u0001" + rot));
            acções.Children.Add(seguir);
            linha.Children.Add(acções);
            linha.Children.Add(new Border { Classes = { "separador" } });
            return linha;
        }

        /// <summary>Seguir um pedido existente que ainda não esteja no histórico local: puxa pela API e cria a estrutura.</summary>
        private async Task DescarregarPedidoAsync(string? numero)
        {
            // Needs a positive integer: "", "abc", "0" and "-5" all end in the warning and nothing
            // is fetched.
            if (!int.TryParse((numero ?? "").Trim(), out int seq) || seq <= 0)
            { Aviso("Pedido", "Escreva o número do pedido (ex. 560001)."); return; }
            var resp = await Http.MeuJsonAsync<PrePedido>("/api/pedidos/num/" + seq + "/");
            if (!resp.Ok || resp.Value == null)
            { Aviso("Pedido", resp.Erro!.Contains("422") || resp.Erro.Contains("404") ? "Não encontrei o pedido " + seq + "." : "Sem ligação ao Gabinete: " + resp.Erro); return; }
            var p = resp.Value;
            // The parent folder is the first existing candidate, with no picker; if none exists
            // the method returns without a message.
            var pastaReal = await PastaParaAbrirAsync();
            if (pastaReal == null) return;
            // Reuses the server's folder only if it exists on this machine; otherwise a new name
            // is suggested under the base, with a dated suffix ending in the request number.
            var pasta = p.folder == null || !System.IO.Directory.Exists(p.folder)
                ? System.IO.Path.Combine(ProcessosSwitcher.SanitizarNomePasta(pastaReal.Path.LocalPath),
                    ProcessosSwitcher.SugerirNomeProcesso(
                        p.proposta ? "Proposta n 0" + p.seq + " - " + p.cliente : ("Processo " + p.seq + " - " + p.cliente),
                        "GPLtec_Projeto_Licenciada_" + DateTime.Now.Date.ToString("yyyy-MM-dd") + "_" + p.seq))
                : p.folder!;
            // Harmless when the folder already exists.
            System.IO.Directory.CreateDirectory(pasta);
            string designacao = string.IsNullOrWhiteSpace(p.designacao) ? "Pedido n 0" + p.seq + " - " + p.cliente : p.designacao;
            // Campos is a flat list of alternating label and value, so every addition below
            // appends pairs to keep that pairing.
            var campos = new List<string> { "Nº ref. do gabinete", p.seq.ToString(), "Entidade Adjudicante (quem encomenda)", p.cliente ?? "" };
            if (!string.IsNullOrWhiteSpace(p.designacao)) campos.AddRange(new[] { "Projeto / Cliente Final", p.designacao });
            campos.AddRange(new[] { "Projeto / Cliente Final", designacao });
            if (!string.IsNullOrWhiteSpace(p.nif)) campos.AddRange(new[] { "Telefone / Email (contacto)", p.nif });
            campos.AddRange(new[] { "Morada", p.local ?? "", "Concelho", p.concelho ?? "" });
            // Proposal number, acceptance date and value are written only when an acceptance date
            // exists; the value needs to be above zero and is formatted with the invariant
            // culture, e.g. 1234.5.
            if (!string.IsNullOrWhiteSpace(p.aceitacao))
            {
                campos.AddRange(new[] { "Nº ref. da proposta de Projeto (--/--, --/--)", p.seq.ToString(), "Data de aceitação da proposta (aaaa-mm-dd)", p.aceitacao ?? "" });
                if (p.valor > 0) campos.AddRange(new[] { "Valor total da proposta (€, com IVA)", p.valor.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            }
            if (!string.IsNullOrWhiteSpace(p.estado)) campos.AddRange(new[] { "Estado do Processo", p.estado! });
            campos.AddRange(new[] { "Pedido vindo do cliente — QualaTo", "Numero da entidade adjudicante: " + p.cliente + "\nMorada: " + p.local + "\nConcelho: " + p.concelho + "\nContacto: " + p.telefone });
            campos.Add("Nota do pedido (ver histórico)");
            campos.Add(p.proposta ? "Proposta no estado «" + (p.estado ?? "Para entregar") + "»: falta a entidade adjudicante pronunciar-se — Dá seguimento ao pedido que o cliente já fez. Fica a acompanhar o Estado do Pedido na plataforma (https://www.gabinete.example/meus-pedidos/) até haver resposta da entidade."
                                  : "Pedido do cliente a acompanhar, com resposta proposta para entregar — Dá seguimento ao pedido do cliente. Fica a acompanhar o Estado do Pedido na plataforma (https://www.gabinete.example/meus-pedidos/) e a mandar mensagem quando precisa.");
            // A type containing "manut" in any case is a maintenance job; anything else, null
            // included, is a new installation.
            string tipo = ((p.tipo ?? "").ToLowerInvariant().Contains("manut")) ? "Manutenção" : "Nova Instalação";
            campos.AddRange(new[] { "Tipo de intervenção", tipo });
            campos.AddRange(new[] { p.proposta ? "Proposta nº " + p.seq : "Processo nº " + p.seq, "Processo seguido na pasta: " + pasta
                                    + (p.anexo == null ? "" : " · Documentação inicial em: " + p.anexo) });
            var artefacto = new BrimeVo.Shared.ValridorArtefacto { Modulo = "GPLtec_Processos", Titulo = designacao,
                Entidade = p.cliente, Campos = campos, Secoes = new[] { "Pedido", "Documentação" }, Resultado = "PROCESSO ATIVO" };
            // The artefact is saved before the attachment step, so the folder has its state file
            // even if that step fails.
            artefacto.SalvarJson(System.IO.Path.Combine(pasta, ArtefactoJson.Nome));
            // documentação inicial do pedido (anexo): copia para _02_Documentos_Enviados/PNN_Nome
            try
            {
                var docs = System.IO.Path.Combine(pasta, "_02_Documentos_Enviados");
                System.IO.Directory.CreateDirectory(docs);
                // An attachment path with a colon or a leading backslash is taken as absolute;
                // otherwise it is looked up by file name under 1_Pedidos_Entradas\P<number>. A
                // null attachment yields a folder path, which File.Exists rejects.
                string? cand = p.anexo != null && (p.anexo!.Contains(":") || p.anexo!.StartsWith("\\"))
                    ? p.anexo
                    : System.IO.Path.Combine(DataStore.DocsDaAplicacao, "1_Pedidos_Entradas", "P" + p.seq, System.IO.Path.GetFileName(p.anexo ?? ""));
                if (File.Exists(cand))
                {
                    string nome = System.IO.Path.GetFileName(cand!);
                    string destinoPasta = System.IO.Path.Combine(docs, "P" + p.seq + "_" + ProcessosSwitcher.SanitizarNomeFicheiro(nome));
                    // Full paths are compared case-insensitively; when source and target match,
                    // the copy is skipped, otherwise the copy overwrites any earlier file.
                    if (string.Equals(System.IO.Path.GetFullPath(cand), System.IO.Path.GetFullPath(destinoPasta), StringComparison.OrdinalIgnoreCase))
                        nome = System.IO.Path.GetFileName(cand!);
                    else
                        System.IO.File.Copy(cand!, destinoPasta, true);
                    string chave = p.proposta ? "Proposta no estado " + (p.estado ?? "?") : "Pedido a acompanhar";
                    var docsL = System.IO.Path.Combine(pasta, "_13_Documentação_do_Projeto_Licenciada");
                    Directory.CreateDirectory(docsL);
                    // Catalogue metadata for the copied file, marked as an initial document still
                    // to be delivered and tagged with the request number.
                    var meta = new BrimeVo.Processos.PlataformaMeta
                    {
                        fonte = "RSC", origem = "Documentais_Iniciais", docKey = chave,
                        data = p.aceitacao ?? p.data, tipo = "Documentais_Iniciais", categoria = "",
                        versao = "PVInicial", estado = "Por entregar", migrado_fuso = true, seq = p.seq,
                    };
                    // Only the second item of the returned pair is used; when non-null it replaces
                    // the file name in the note below.
                    var (_, novo) = BrimeVo.Processos.ProcessoFiles.AdicionarDocumento(docsL, destinoPasta, nome, meta);
                    (artefacto.Campos ?? (artefacto.Campos = new List<string>())).AddRange(new[] {
                        "Documentação inicial do pedido", "recebida do cliente, para acompanhar este pedido",
                        "Última alteração do estado do pedido (GPLtec Processos)", DateTime.Now.Date.ToString("yyyy-MM-dd") });
                    artefacto.Campos.Add("Documentação em " + (novo ?? nome));
                    // Overwrites the artefact saved above, now including the attachment lines.
                    artefacto.SalvarJson(System.IO.Path.Combine(pasta, ArtefactoJson.Nome));
                }
            }
            catch { /* sem ficheiro da entrada */ }
            await ProcessosFerramentas.LigarAoGabineteAsync(pasta);
            Close("\u0002" + pasta);
        }

        /// <summary>
        /// Like DescarregarPedidoAsync, but a folder reported by the server ends the dialog at once
        /// with that path, without checking that it exists or writing anything.
        /// </summary>
        private async Task SeguirNumExistenteAsync(string? numero)
        {
            if (!int.TryParse((numero ?? "").Trim(), out int seq) || seq <= 0)
            { _ = new UnhandledExceptionBox("Pedido").MostrarAsync(this); return; }
            var r = await Http.MeuJsonAsync<PrePedido>("/api/pedidos/num/" + seq + "/");
            if (!r.Ok || r.Value == null)
            {
                var box = new UnhandledExceptionBox("Pedido");
                _ = box.MostrarAsync(this, "Não encontrei o pedido " + seq + ". Para os vir do cliente use «Seguir este pedido» na lista.");
                return;
            }
            if (r.Value.folder != null) { Close("\u0001" + r.Value.folder); return; }
            var pastaReal = await PastaParaAbrirAsync();
            if (pastaReal == null) return;
            // Unlike DescarregarPedidoAsync, the path is always new under the first candidate
            // folder; an existing folder of the same name is reused by CreateDirectory.
            var pasta = System.IO.Path.Combine(ProcessosSwitcher.SanitizarNomePasta(pastaReal.Path.LocalPath),
                ProcessosSwitcher.SugerirNomeProcesso(
                    r.Value.proposta ? "Proposta n 0" + r.Value.seq + " - " + r.Value.cliente
                                     : ("Processo " + r.Value.seq + " - " + (r.Value.cliente ?? "")),
                    "GPLtec_Projeto_Licenciada_" + DateTime.Now.Date.ToString("yyyy-MM-dd") + "_" + r.Value.seq));
            System.IO.Directory.CreateDirectory(pasta);
            // preservar o que o Gabinete tenha (ver «p.folder» acima — a 1ª vez não há nada; nas seguintes já há)
            string designacao = string.IsNullOrWhiteSpace(r.Value.designacao) ? "Pedido n 0" + r.Value.seq + " - " + r.Value.cliente : r.Value.designacao;
            var campos = new List<string> { "Nº ref. do gabinete", r.Value.seq.ToString(), "Entidade Adjudicante (quem encomenda)", r.Value.cliente ?? "" };
            if (!string.IsNullOrWhiteSpace(r.Value.designacao)) campos.AddRange(new[] { "Projeto / Cliente Final", r.Value.designacao });
            campos.AddRange(new[] { "Projeto / Cliente Final", designacao });
            if (!string.IsNullOrWhiteSpace(r.Value.nif)) campos.AddRange(new[] { "Telefone / Email (contacto)", r.Value.nif });
            campos.AddRange(new[] { "Morada", r.Value.local ?? "", "Concelho", r.Value.concelho ?? "" });
            if (!string.IsNullOrWhiteSpace(r.Value.aceitacao))
            {
                campos.AddRange(new[] { "Nº ref. da proposta de Projeto (--/--, --/--)", r.Value.seq.ToString(), "Data de aceitação da proposta (aaaa-mm-dd)", r.Value.aceitacao ?? "" });
                if (r.Value.valor > 0) campos.AddRange(new[] { "Valor total da proposta (€, com IVA)", r.Value.valor.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            }
            if (!string.IsNullOrWhiteSpace(r.Value.estado)) campos.AddRange(new[] { "Estado do Processo", r.Value.estado! });
            campos.AddRange(new[] { "Pedido vindo do cliente — QualaTo", "Numero da entidade adjudicante: " + r.Value.cliente + "\nMorada: " + r.Value.local + "\nConcelho: " + r.Value.concelho + "\nContacto: " + r.Value.telefone });
            campos.Add("Nota do pedido (ver histórico)");
            campos.Add(r.Value.proposta ? "Proposta no estado «" + (r.Value.estado ?? "Para entregar") + "»: falta a entidade adjudicante pronunciar-se — Dá seguimento ao pedido que o cliente já fez. Fica a acompanhar o Estado do Pedido na plataforma (https://www.gabinete.example/meus-pedidos/) até haver resposta da entidade."
                                        : "Pedido do cliente a acompanhar, com resposta proposta para entregar — Dá seguimento ao pedido do cliente. Fica a acompanhar o Estado do Pedido na plataforma (https://www.gabinete.example/meus-pedidos/) e a mandar mensagem quando precisa.");
            string tipo = ((r.Value.tipo ?? "").ToLowerInvariant().Contains("manut")) ? "Manutenção" : "Nova Instalação";
            campos.AddRange(new[] { "Tipo de intervenção", tipo });
            campos.AddRange(new[] { r.Value.proposta ? "Proposta nº " + r.Value.seq : "Processo nº " + r.Value.seq, "Processo seguido na pasta: " + pasta
                                    + (r.Value.anexo == null ? "" : " · Documentação inicial em: " + r.Value.anexo) });
            var artefacto = new BrimeVo.Shared.ValridorArtefacto { Modulo = "GPLtec_Processos", Titulo = designacao,
                Entidade = r.Value.cliente, Campos = campos, Secoes = new[] { "Pedido", "Documentação" }, Resultado = "PROCESSO ATIVO" };
            artefacto.SalvarJson(System.IO.Path.Combine(pasta, ArtefactoJson.Nome));
            // documentação inicial do pedido (anexo): copia para _02_Documentos_Enviados/PNN_Nome
            try
            {
                var docs = System.IO.Path.Combine(pasta, "_02_Documentos_Enviados");
                System.IO.Directory.CreateDirectory(docs);
                string? cand = r.Value.anexo != null && (r.Value.anexo!.Contains(":") || r.Value.anexo!.StartsWith("\\"))
                    ? r.Value.anexo
                    : System.IO.Path.Combine(DataStore.DocsDaAplicacao, "1_Pedidos_Entradas", "P" + r.Value.seq, System.IO.Path.GetFileName(r.Value.anexo ?? ""));
                if (File.Exists(cand))
                {
                    string nome = System.IO.Path.GetFileName(cand!);
                    string destinoPasta = System.IO.Path.Combine(docs, "P" + r.Value.seq + "_" + ProcessosSwitcher.SanitizarNomeFicheiro(nome));
                    if (string.Equals(System.IO.Path.GetFullPath(cand), System.IO.Path.GetFullPath(destinoPasta), StringComparison.OrdinalIgnoreCase))
                        nome = System.IO.Path.GetFileName(cand!); // já está no destino: sem cópia, só o catálogo
                    else
                        System.IO.File.Copy(cand!, destinoPasta, true);
                    string chave = r.Value.proposta ? "Proposta no estado " + (r.Value.estado ?? "?") : "Pedido a acompanhar";
                    var docsL = System.IO.Path.Combine(pasta, "_13_Documentação_do_Projeto_Licenciada");
                    Directory.CreateDirectory(docsL);
                    var meta = new BrimeVo.Processos.PlataformaMeta
                    {
                        fonte = "RSC", origem = "Documentais_Iniciais", docKey = chave,
                        data = r.Value.aceitacao ?? r.Value.data, tipo = "Documentais_Iniciais", categoria = "",
                        versao = "PVInicial", estado = "Por entregar", migrado_fuso = true, seq = r.Value.seq,
                    };
                    var (_, novo2) = BrimeVo.Processos.ProcessoFiles.AdicionarDocumento(docsL, destinoPasta, nome, meta);
                    (artefacto.Campos ?? (artefacto.Campos = new List<string>())).AddRange(new[] {
                        "Documentação inicial do pedido", "recebida do cliente, para acompanhar este pedido", "Documentação em " + (novo2 ?? nome) });
                    artefacto.SalvarJson(System.IO.Path.Combine(pasta, ArtefactoJson.Nome));
                }
            }
            catch { /* sem ficheiro da entrada */ }
            await ProcessosFerramentas.LigarAoGabineteAsync(pasta);
            Close("\u0002" + pasta);
        }
        /// <summary>
        /// Grows the window to at least 760x560 and centres it before running the given panel
        /// builder.
        /// </summary>
        private async Task Alargar(Func<Task> acção)
        { Width = Math.Max(Width, 760); Height = Math.Max(Height, 560); CenterOnOwner(); await acção(); }
        /// <summary>Fecha a janela de forma fiável: escolher numa das decisões termina o diálogo.</summary>
        public void Escolher(AberturaTipo tipo)
        {
            // Reads the path box at the moment of choice; a null text becomes "", so the caller
            // falls back to a picker for Pasta.
            Resposta = new Resultado(tipo, _caminho.Text?.Trim() ?? "");
            // Resposta is a Resultado, not a string, so this calls Window.Close(object) and it
            // becomes the dialog's result.
            Close(Resposta);
        }
        /// <summary>
        /// A string argument binds to this overload, not to Window.Close(object); both prefixes
        /// give a Pasta result with the rest of the string trimmed, and any other string leaves the
        /// window open.
        /// </summary>
        public void Close(string? valorFecho)
        {
            if (valorFecho != null && valorFecho.StartsWith("\u0001"))
            { Resposta = new Resultado(AberturaTipo.Pasta, valorFecho.Substring(1).Trim()); Close(Resposta); return; }
            if (valorFecho != null && valorFecho.StartsWith("\u0002"))
            { Resposta = new Resultado(AberturaTipo.Pasta, valorFecho.Substring(1).Trim()); Close(Resposta); return; }
        }

        /// <summary>
        /// Shows the warning without waiting, so the caller returns while the box is still open.
        /// </summary>
        private void Aviso(string titulo, string texto) => new CreateProcHelper().AvisarAsync(this, titulo, texto);

        /// <summary>
        /// Kind of choice plus the path; the path may be empty, which callers treat as "ask with a
        /// picker".
        /// </summary>
        public sealed record Resultado(AberturaTipo Tipo, string Caminho);
        /// <summary>
        /// Despite its name the method is synchronous: it starts the message box and drops the
        /// task.
        /// </summary>
        private sealed class CreateProcHelper { public void AvisarAsync(Window janela, string titulo, string texto)
            { _ = new UnhandledExceptionBox(titulo).MostrarAsync(janela, texto); } }
    }
}
