/*
 * Sizes and centres the main window from the state of its view model and of every window in its
 * Janelas list, and turns card clicks into calculation or coming-soon screens. The constructor
 * gives the view model this window as its IDialogos, loads it, and reruns AplicarAltura whenever
 * Tela, SidebarComprimida or AbaAtiva change. AplicarAltura measures each view model, takes the
 * largest base height and reserve, caps them to the monitor's working area and ends by centring
 * the window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

public partial class MainWindow : Window, IDialogos
{
    public MainWindow()
    {
        InitializeComponent();
        var vm = new MainViewModel(this);
        DataContext = vm;
        // Loading comes before the first AplicarAltura, so the initial sizing measures the loaded
        // state.
        vm.Recarregar();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Tela)
                || e.PropertyName == nameof(MainViewModel.SidebarComprimida)
                || e.PropertyName == nameof(MainViewModel.AbaAtiva))
                AplicarAltura();
        };
        AplicarAltura();
    }

    /// <summary>
    /// Altura da janela ~ altura dos conteúdos do estado atual (título + corpo + rodapé + moldura),
    /// nunca maior que 92 % da área útil do monitor. No menu compacto o corpo comprime, encaixando
    /// uma janelinha mais baixa — a janela também pode ser esticada à mão. Reexecutado ao mudar a
    /// tela, a barra lateral e as abas; a CABEÇA pode rolar (ScrollViewer interno) para abas mais
    /// altas que o monitor, em vez de a janela inteira rolar. A janela nunca encolhe abaixo do
    /// conteúdo: recalcula só na troca de estado e respeita o tamanho que o usuário ajustar.
    /// </summary>
    private void AplicarAltura()
    {
        const int ReservaVerticalMax = 160; // faixa do título + rodapé + moldura, na pior das alturas
        const double ReservaVertical = 150; // idem, na altura natural
        const int LarguraTelaMinEm = 1240;  // largura mínima do conteúdo rola (wrap) em telas menores
        const double PercentualDaAreaUtil = 0.92;
        // NaN returns HeadBox to automatic height, so a height from an earlier state does not feed
        // this measure.
        HeadBox.Height = double.NaN;
        // Falls back to the primary screen, then the first listed one.
        Screen? screen = Screens.ScreenFromWindow(this) ?? Screens.Primary ?? Screens.All[0];
        double altBase = 860;
        double reserva = ReservaVertical;
        double comprimido = 0;
        void MeasureVm(MainViewModel vm)
        {
            // With a compressed head the laid-out height of TransformacaoCabecaScroll replaces the
            // topo measure; before layout that height is 0 and nothing changes.
            if (TransformacaoView.CabecaEstaComprimida(vm))
            {
                if (this.FindControl<ScrollViewer>("TransformacaoCabecaScroll") is { Bounds.Height: > 0 } tc)
                {
                    altBase = Math.Max(altBase, tc.Bounds.Height);
                    if (vm.AbaAtiva == AbaTransformacao.Entrada)
                        reserva = ReservaVerticalMax;
                    comprimido = Math.Max(comprimido, tc.Bounds.Height);
                }

                return;
            }

            double topo = MainView.TopoDeConteudoAltura(vm);
            // Altura natural = topo CHEIO: tela cheia parte do tamanho de seção plena (topo vazio
            // inflaria a janela com um travesseiro de espaço).
            altBase = Math.Max(altBase, Math.Ceiling(topo * (1 + (vm.TelaCheia ? 0d : 0.6))));
            if (vm.Tela == Tela.Home
                || vm.Tela == Tela.EmBreve
                || !MainView.TopoPodeComprimir(vm)
                || vm.AbaAtiva == AbaTransformacao.Entrada)
                reserva = ReservaVerticalMax;
            if (MainView.TopoPodeComprimir(vm))
                comprimido = Math.Max(comprimido, topo);
        }

        if (this.DataContext is MainViewModel model)
        {
            MeasureVm(model);
            // The other windows are measured too, skipping the current one by reference; each
            // measure only raises altBase, reserva and comprimido, so the tallest state wins.
            foreach (MainViewModel window in model.Janelas)
                if (!ReferenceEquals(window, model))
                    MeasureVm(window);
        }

        double telaUtil = screen.WorkingArea.Height * PercentualDaAreaUtil;
        double g2Min = TelaCalcView.G2MinCabecalhoAltura;
        // Mais vistoso: centraliza no monitor em qualquer transição de estado.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MinHeight = Math.Min(g2Min, telaUtil);
        // Working areas up to 1240 wide allow 1000, wider ones 1360, capped at 99 %: a 1280-wide
        // area gives 1267.2.
        MinWidth = Math.Min(
            screen.WorkingArea.Width <= LarguraTelaMinEm ? 1000 : 1360,
            screen.WorkingArea.Width * 0.99);

        // Sizing runs only while Height is unset (NaN); otherwise the existing height is kept and
        // only centring runs.
        if (double.IsNaN(Height))
        {
            if (this.DataContext is MainViewModel vm0 && vm0.J2cm)
                SizeToContent = SizeToContent.WidthAndHeight;
            else
            {
        double altMax = telaUtil;
        // For example, 860 + 150 = 1010 is capped to 993.6 on a working area 1080 high.
        double alvo = Math.Min(altMax, Math.Max(MinHeight, altBase + reserva));
        Width = Math.Min(MinWidth, screen.WorkingArea.Width * 0.99);
        // Sob o mínimo (monitor menor como warning, § 3.5 — G2 comprime com rolagem), o conteúdo
        // da SEÇÃO rola na área principal — nunca o cabeçalho com as abas. O VM vigente comanda a
        // medida; as janelas de processo podem ter outro tamanho e rolam com seu próprio wrap.
        bool cabecaComprimida = DataContext is MainViewModel vmC && TransformacaoView.CabecaEstaComprimida(vmC);
        if (alvo <= MinHeight && comprimido > MinHeight && !cabecaComprimida)
        {
            // Grows toward comprimido without passing altMax: alvo 640, comprimido 900 and altMax
            // 993.6 give 900, and ContentScroller gets what remains after altBase and reserva,
            // floored at 0.
            double alvoScroll = Math.Min(altMax, alvo + Math.Min(comprimido - alvo, altMax - alvo));
            ContentScroller.Height = Math.Max(0, alvoScroll - altBase - reserva);
            Height = alvoScroll;
        }
        else
            Height = Math.Max(MinHeight, alvo);
            }
        }

        CentralizarNoMonitor(screen.WorkingArea);
    }

    private void CentralizarNoMonitor(PixelRect wa)
    {
        // Before the first layout Bounds are 0, so MinWidth and Height are used instead.
        double w = Bounds.Width > 0 ? Bounds.Width : MinWidth;
        double h = Bounds.Height > 0 ? Bounds.Height : Height;
        int x = wa.X + (int)Math.Round((wa.Width - w) / 2);
        int y = wa.Y + (int)Math.Round((wa.Height - h) / 2);
        // Clamping keeps the window inside the working area; when it is larger, the top-left
        // corner stays visible.
        x = Math.Max(wa.X, Math.Min(x, wa.X + wa.Width - (int)w));
        y = Math.Max(wa.Y, Math.Min(y, wa.Y + wa.Height - (int)h));
        Position = new PixelPoint(x, y);
    }

    /// <summary>Abre a tela de processo (marco 2 / assistente marco 5); usada pelos cartões da Home e — em cada janela — pelos ⚙ das barras.</summary>
    private void Tela_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks unless the sender is a Button whose string Tag is a slug found in
        // VersoesPorSlug.
        if (sender is not Button { Tag: string param }
            || DataContext is not MainViewModel vm
            || !vm.VersoesPorSlug.TryGetValue(param, out RegistroVersao? versao)) return;
        if (versao.EmBreve)
        {
            vm.AbrirEmBreve(versao);
            return;
        }

        // Passes along the dependency currently selected for this slug.
        vm.AbrirCalculo(versao, vm.DependenciaSelecionada(param));
    }
}
