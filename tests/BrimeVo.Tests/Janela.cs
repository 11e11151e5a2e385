/*
 * Drives the program's main window headless, as a user would: started as App starts it, with the
 * test in place of the window as IDialogos answering the pickers, and every control found by what
 * it shows. A click goes through the button's automation peer, so a disabled button or a command
 * bound to a wrong name does nothing, as on screen.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrimeVo.Desktop;
using BrimeVo.Processos;

namespace BrimeVo.Tests;

public sealed class Janela : IDialogos, IDisposable
{
    public MainViewModel Vm { get; }
    public MainWindow W { get; }
    public string? Pasta, Excel, Pedido;

    /// <summary>Arranca como o App, com as definições que houver.</summary>
    public Janela()
    {
        Vm = new MainViewModel(Definicoes.Carregar());
        W = new MainWindow { DataContext = Vm };
        W.Show();
        Vm.Dialogos = this;
        Atualizar();
    }

    /// <summary>Um primeiro arranque, sem definições guardadas.</summary>
    public static Janela Nova()
    {
        if (Directory.Exists(Definicoes.Pasta)) Directory.Delete(Definicoes.Pasta, true);
        return new Janela();
    }

    /// <summary>Um arranque com o gabinete já escolhido e o autor dele.</summary>
    public static Janela Com(Gabinete g)
    {
        new Definicoes { PastaGabinete = g.Pasta, Autor = g.Autor }.Guardar();
        return new Janela();
    }

    Task<string?> IDialogos.EscolherPasta(string titulo) => Task.FromResult(Pasta);
    Task<string?> IDialogos.EscolherExcel() => Task.FromResult(Excel);
    Task<string?> IDialogos.EscolherPedido() => Task.FromResult(Pedido);
    Task<bool> IDialogos.MostrarImportacao(ImportacaoViewModel vm) => W.MostrarImportacao(vm);

    public void Dispose() => W.Close();

    public void Atualizar()
    {
        Dispatcher.UIThread.RunJobs();
        foreach (var w in W.OwnedWindows.Prepend(W)) w.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    public static string Texto(object? o) => o switch
    {
        string s => s,
        TextBlock t => t.Inlines is { Count: > 0 } i ? i.Text ?? "" : t.Text ?? "",
        ContentControl c => Texto(c.Content),
        _ => "",
    };

    public static IEnumerable<T> Visiveis<T>(Visual raiz) where T : Visual
        => raiz.GetVisualDescendants().OfType<T>().Where(v => v.IsEffectivelyVisible);

    public List<string> Textos(Visual? raiz = null) => Visiveis<TextBlock>(raiz ?? W).Select(Texto).ToList();

    public Button Botao(string texto, Visual? raiz = null) => Visiveis<Button>(raiz ?? W).First(b => Texto(b.Content) == texto);

    public List<Button> Botoes(string texto) => Visiveis<Button>(W).Where(b => Texto(b.Content) == texto).ToList();

    public void Clicar(Button b)
    {
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(b)).Invoke();
        Atualizar();
    }

    public void Clicar(string texto, Visual? raiz = null) => Clicar(Botao(texto, raiz));

    /// <summary>O campo de um rótulo: na grelha, o da linha de baixo; num painel, o que vem a seguir.</summary>
    public T Campo<T>(string rotulo) where T : Control
    {
        var r = Visiveis<TextBlock>(W).First(t => Texto(t) == rotulo);
        var painel = (Panel)r.Parent!;
        return painel is Grid
            ? painel.Children.OfType<T>().First(c => Grid.GetRow(c) == Grid.GetRow(r) + 1 && Grid.GetColumn(c) == Grid.GetColumn(r))
            : (T)painel.Children[painel.Children.IndexOf(r) + 1];
    }

    public void Escrever(TextBox campo, string texto)
    {
        campo.Text = texto;
        Atualizar();
    }

    public void Escolher(SelectingItemsControl lista, int indice)
    {
        lista.SelectedIndex = indice;
        Atualizar();
    }

    public void Separador(string nome)
    {
        W.GetVisualDescendants().OfType<TabItem>().First(t => (string?)t.Header == nome).IsSelected = true;
        Atualizar();
    }

    /// <summary>As linhas de uma lista: os textos de cada item que ela mostra.</summary>
    public List<List<string>> Linhas(ItemsControl lista)
        => lista.GetRealizedContainers().Select(c => Textos(c)).ToList();

    /// <summary>A lista cujas linhas são deste tipo.</summary>
    public ItemsControl Lista<T>() => Visiveis<ItemsControl>(W).First(l => l is not ComboBox && l.ItemsSource is IEnumerable<T>);

    public List<string> Processos() => Linhas(Lista<ProcessoItem>()).Select(l => l[0]).ToList();
}
