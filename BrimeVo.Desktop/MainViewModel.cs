/*
 * Holds the main window's state. It opens a folder as the Gabinete, loads every process into
 * _todos, and shows a filtered subset in Processos, with a DetalheViewModel built for the selected
 * one. Data flows from Gabinete.Listar through Recarregar and Filtrar into Processos, and a change
 * of Selecionado leads through OnSelecionadoChanged to Detalhe. Changes to Procura or Filtro rerun
 * Filtrar in memory, while edits in the detail call back through Alterado to reload everything.
 * The folder path and the author are written to Definicoes and saved whenever they change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

/// <summary>
/// A janela principal: o gabinete com os processos que tenho em curso.
/// Abrir uma pasta à mão também serve — fica lembrada como o
/// gabinete desta máquina. Ao escolher um processo mostra-se, na metade
/// de baixo, o detalhe editável dele.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Settings shared with the caller; AbrirGabinete and OnAutorChanged write to it and save it at
    /// once.
    /// </summary>
    private readonly Definicoes _definicoes;

    [ObservableProperty] private Gabinete? _gabinete;

    /// <summary>O que mostrar da lista.</summary>
    [ObservableProperty] private int _filtro;

    /// <summary>
    /// O processo escolhido na lista; o detalhe é montado à volta dele.
    /// </summary>
    [ObservableProperty] private ProcessoItem? _selecionado;

    /// <summary>
    /// Optional; every command that needs a dialog returns without doing anything while this is
    /// null.
    /// </summary>
    public IDialogos? Dialogos { get; set; }

    public IReadOnlyList<CalculoOnline> Calculos =>
        NordeRioOnline.Calculos;

    [RelayCommand]
    private void AbrirNordeRio() => Navegador.Abrir(NordeRioOnline.Inicio);

    [RelayCommand]
    private void AbrirCalculo(CalculoOnline c) =>
        Navegador.Abrir(c.Endereco);

    public string[] Filtros => Opcoes.Filtros;

    /// <summary>
    /// A mesma lista, antes de o filtro correr — a procura e o filtro
    /// tratam toda.
    /// </summary>
    private List<ProcessoItem> _todos = [];

    /// <summary>
    /// Filtrar clears and refills this same get-only collection instead of replacing it, so views
    /// bound to it keep their binding.
    /// </summary>
    public ObservableCollection<ProcessoItem> Processos { get; } = [];

    [ObservableProperty] private DetalheViewModel? _detalhe;
    /// <summary>
    /// True only while Filtrar refills the list and reselects, so that OnSelecionadoChanged
    /// keeps the current Detalhe when the reselected process is the one already shown.
    /// </summary>
    private bool _manterDetalhe;

    /// <summary>O nome do executor, para assinar os eventos.</summary>
    [ObservableProperty] private string _autor = "";

    /// <summary>
    /// A procura na lista — filtra enquanto se escreve, no título e no
    /// subtítulo.
    /// </summary>
    [ObservableProperty] private string _procura = "";

    [ObservableProperty] private string _mensagem = "";

    public bool TemGabinete => Gabinete is not null;

    public string PastaTexto => Gabinete?.Pasta ?? "Nenhuma pasta escolhida";

    /// <summary>Quantos estão a mostrar de quantos há.</summary>
    public string Contagem =>
        Gabinete is null ? "" : $"{Processos.Count} de {_todos.Count} processos";

    public MainViewModel(Definicoes definicoes)
    {
        _definicoes = definicoes;
        // Setting Autor runs OnAutorChanged, which saves it back; Gabinete is still null here, so
        // nothing is reopened.
        Autor = definicoes.Autor;
        // Da última vez já fica aberto, se a pasta ainda existir
        if (!string.IsNullOrWhiteSpace(definicoes.PastaGabinete) &&
            Directory.Exists(definicoes.PastaGabinete))
            AbrirGabinete(definicoes.PastaGabinete);
    }

    /// <summary>
    /// Handed to each DetalheViewModel so that a change made in the detail reloads the whole list,
    /// and titles and filters reflect it.
    /// </summary>
    private void Alterado() => Recarregar();

    private void AbrirGabinete(string pasta)
    {
        try
        {
            // If Abrir throws one of the caught exceptions, the previous Gabinete stays and only
            // Mensagem reports the failure.
            Gabinete = Gabinete.Abrir(pasta, Autor);
            // Mesmo guardando o caminho que o útimo gabinete automaticamente
            // aberto em PastaGabinete, altera manualmente PastaGabinete através
            // da opção "Escolher pasta", a mudança será realizada no json
            _definicoes.PastaGabinete = Gabinete.Pasta;
            _definicoes.Guardar();
            Recarregar();
        }
        catch (Exception e) when
            (e is System.IO.IOException or UnauthorizedAccessException
                  or Microsoft.Data.Sqlite.SqliteException)
        {
            Mensagem = "Não foi possível abrir a pasta: " + e.Message;
        }
    }

    /// <summary>
    /// A lista vivia capturada à sessão: um processo acrescentado por afiliado
    /// apareceria só no gabinete seguinte, e se ele já lá estivesse, o que
    /// seguisse em detalhe era a cópia antiga. Recarregado tudo, o que está
    /// aberto perde o assento e é repetido pelo id.
    /// </summary>
    public void Recarregar()
    {
        if (Gabinete is null) return;
        // The id is taken before _todos is replaced, because the old ProcessoItem objects are
        // discarded and the selection is found again by id.
        var aberto = Selecionado?.Processo.Id;

        _todos = Gabinete.Listar().Select(p => new ProcessoItem(p)).ToList();

        Filtrar(aberto);
    }

    /// <summary>
    /// A procura e o que mostrar, feitas em memória.
    /// </summary>
    private void Filtrar(string? manter = null)
    {
        // The process to keep is the given id, else the current selection, else the first of all
        // processes, not of the filtered ones. With no selection, _todos [A, B] and a search
        // matching only B, A is chosen, is not found, and the detail is cleared.
        manter ??= Selecionado?.Processo.Id ?? _todos.FirstOrDefault()?.Processo.Id;
        // An empty or blank term matches every process.
        var termo = Procura.Trim();

        // A process must match both the search and the filter. Filtro 1 to 4 pick a state, 5 keeps
        // items marked Diverge, and 0 or any other value shows all.
        var filtrados = _todos.Where(i =>
            (termo.Length == 0 ||
                i.Titulo.Contains(termo, StringComparison.OrdinalIgnoreCase) ||
                i.Subtitulo.Contains(termo, StringComparison.OrdinalIgnoreCase)) &&
            Filtro switch
            {
                1 => i.Processo.Estado == EstadoProcesso.EmCurso,
                2 => i.Processo.Estado == EstadoProcesso.Pendente,
                3 => i.Processo.Estado == EstadoProcesso.Concluido,
                4 => i.Processo.Estado == EstadoProcesso.Cancelado,
                5 => i.Diverge,
                _ => true,
            }).ToList();

        // The kept process is selected only if it survived the filter.
        var atual = filtrados.FirstOrDefault(i => i.Processo.Id == manter);
        // Set before the list is emptied, because the list view then clears its selection and
        // passes that null back to Selecionado.
        _manterDetalhe = atual is not null && Detalhe?.Id == atual.Processo.Id;
        Processos.Clear();
        foreach (var i in filtrados) Processos.Add(i);
        // Contagem is computed, so its change is announced by hand after the list is refilled.
        OnPropertyChanged(nameof(Contagem));

        Selecionado = atual;
        // Reset at once, so that a selection made by the user always builds a fresh detail.
        _manterDetalhe = false;

        // When Selecionado was already null, the assignment above raises no change, so the detail
        // has to be cleared here.
        if (atual is null) Detalhe = null;
    }

    /// <summary>
    /// Ao escolher um processo monta-se o detalhe dele.
    /// </summary>
    partial void OnSelecionadoChanged(ProcessoItem? value)
    {
        if (_manterDetalhe) return;
        // Each selection builds a new detail from the Gabinete, the process id and the Alterado
        // callback.
        Detalhe = value is null || Gabinete is null
            ? null
            : new DetalheViewModel(
                Gabinete, value.Processo.Id, Alterado);
    }

    partial void OnGabineteChanged(Gabinete? value)
    {
        // Both are derived from Gabinete and are not notified on their own.
        OnPropertyChanged(nameof(TemGabinete));
        OnPropertyChanged(nameof(PastaTexto));
    }

    partial void OnAutorChanged(string value)
    {
        // Saved on every change, blanks included, but the Gabinete is reopened only for a
        // non-blank name.
        _definicoes.Autor = value;
        _definicoes.Guardar();
        // O autor escreve-se nos eventos — o gabinete reabre-se com ele
        if (Gabinete is not null && !string.IsNullOrWhiteSpace(value))
        {
            try
            {
                Gabinete = Gabinete.Abrir(Gabinete.Pasta, value);
                // The open detail is rebuilt on the reopened office, so what it writes carries the
                // new name too.
                OnSelecionadoChanged(Selecionado);
            }
            catch (Exception e) when
                (e is System.IO.IOException or UnauthorizedAccessException
                      or Microsoft.Data.Sqlite.SqliteException)
            {
                // As in AbrirGabinete, the previous Gabinete stays and only Mensagem reports it.
                Mensagem = "Não foi possível abrir a pasta: " + e.Message;
            }
        }
    }

    partial void OnProcuraChanged(string value) => Filtrar();

    partial void OnFiltroChanged(int value) => Filtrar();

    [RelayCommand]
    private async Task EscolherPasta()
    {
        if (Dialogos is null) return;
        // Null means the dialog was cancelled.
        var pasta = await Dialogos.EscolherPasta("Pasta do gabinete (onde ficam os processos)");
        if (pasta is not null) AbrirGabinete(pasta);
    }

    [RelayCommand]
    private void NovoProcesso()
    {
        if (Gabinete is null) return;
        var criado = Gabinete.Criar(new Processo { Designacao = "Novo processo", EntidadeAdjudicante = null });
        // The search and the filter are cleared so the new process is shown; each assignment
        // reruns Filtrar, and Recarregar then fetches it.
        Procura = "";
        Filtro = 0;
        Recarregar();
        // Selecting it builds its detail through OnSelecionadoChanged.
        Selecionado = Processos.FirstOrDefault(i => i.Processo.Id == criado.Id);
    }

    [RelayCommand]
    private async Task ImportarExcel()
    {
        if (Gabinete is null || Dialogos is null) return;
        var caminho = await Dialogos.EscolherExcel();
        if (caminho is null) return;

        try
        {
            var vm = new ImportacaoViewModel(Gabinete, caminho);
            // The list is reloaded and the result shown only when the dialog returns true.
            if (await Dialogos.MostrarImportacao(vm))
            {
                Recarregar();
                Mensagem = vm.Resultado;
            }
        }
        catch (Exception e) when
            (e is System.IO.InvalidDataException
                  or System.IO.IOException or System.Xml.XmlException)
        {
            Mensagem = "Não consegui ler o Excel: " + e.Message;
        }
    }

    /// <summary>
    /// O pacote do pedido — um .zip com o pedido de origem e os
    /// documentos.
    /// </summary>
    [RelayCommand]
    private async Task ImportarPedido()
    {
        if (Gabinete is null || Dialogos is null) return;
        var caminho = await Dialogos.EscolherPedido();
        if (caminho is null) return;

        try
        {
            // The result carries the process, whether it was new, and how many documents were
            // copied.
            var r = PacotePedido.Importar(Gabinete, caminho);
            Procura = "";
            Filtro = 0;
            Recarregar();
            Selecionado = Processos.FirstOrDefault(i => i.Processo.Id == r.Processo.Id);
            // For an existing process with 3 documents the message reads "O processo «X» já
            // existia — os dados ficam como estão. 3 documento(s) em 1_Cliente_Adjudicante.", and
            // with 0 documents the second sentence is left out.
            Mensagem = (r.Novo
                ? "Processo criado: " + r.Processo.Designacao + "."
                : "O processo «" + r.Processo.Designacao + "» já existia — os dados ficam como estão.")
                + (r.Documentos > 0
                    ? $" {r.Documentos} documento(s) em 1_Cliente_Adjudicante."
                    : "");
        }
        catch (Exception e) when
            (e is System.IO.InvalidDataException or System.IO.IOException
                  or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            Mensagem = "Não consegui importar o pedido: " + e.Message;
        }
    }

    [RelayCommand]
    private void AbrirPastaGabinete()
    {
        if (Gabinete is not null) Explorador.Abrir(Gabinete.Pasta);
    }
}
