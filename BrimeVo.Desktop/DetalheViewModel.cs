/*
 * Loads one case from Gabinete into bound form properties and observable collections, and writes
 * edits back through Gabinete commands. Carregar is the single full reload path. Guardar and
 * GuardarRecipientes call it after saving, so the screen shows the stored data, including the
 * class computed from the containers. Every command that persists something also invokes the
 * _mudou callback; the request, note and document commands refresh only the collection they
 * affected. _p holds the loaded record, and Guardar writes the form fields into that same instance
 * before saving it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrimeVo.Core.Models.Licenciamento;
using BrimeVo.Core.Services.Licenciamento;
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

/// <summary>
/// Vista de trabalho de um processo: dados, recipientes, os três pedidos, as notas, e o histórico.
/// </summary>
public partial class DetalheViewModel : ObservableObject
{
    private readonly Gabinete _g;
    /// <summary>
    /// Callback supplied by the creator, run after each persisted change.
    /// </summary>
    private readonly Action _mudou;
    /// <summary>
    /// Replaced by the record that Carregar fetches, which happens in the constructor.
    /// </summary>
    private Processo _p = new();

    public string Id { get; }
    [ObservableProperty] private string _refProjetista, _refAdjudicante, _entidadeAdjudicante, _designacao = "", _tipo, _morada, _concelho, _entidadeLicenciadora;
    /// <summary>
    /// Espaco is 0 for private and 1 for public; Estado is an index produced by Opcoes.Indice;
    /// PendenteDe is the integer value of the PendenteDe enum.
    /// </summary>
    [ObservableProperty] private int _espaco, _estado, _pendenteDe;
    [ObservableProperty] private string _responsavel, _contactos;

    public ObservableCollection<RecipienteVm> Recipientes { get; } = [];
    public ObservableCollection<PedidoVm> Pedidos { get; } = [];
    public ObservableCollection<DocumentoVm> Documentos { get; } = [];
    /// <summary>Via a que pertence o documento a acrescentar.</summary>
    [ObservableProperty] private int _viaNovoDocumento;
    [ObservableProperty] private string _classeTexto = "", _classeAviso = "", _origem = "";
    /// <summary>
    /// Names follow the enum's declaration order, so a selected index can be cast straight back to
    /// Via, as AcrescentarDocumento does.
    /// </summary>
    public string[] Vias { get; } = Enum.GetValues<Via>().Select(Nomes.De).ToArray();

    /// <summary>O que caiba num formulário — descrição, localização, recipientes e espaço.</summary>
    public string DadosParaCalculo
    {
        get
        {
            // For example, a container with Quantidade 2 and 1.5 m³ reads "2 × 1.5 m³ " followed
            // by its lower-cased Tipologias entry, looked up by the enum's integer value. The
            // class is appended only once it has been computed.
            var recipientes = _p.Recipientes.Count == 0 ? "Recipientes: (por indicar)"
                : "Recipientes: " + string.Join(" + ", _p.Recipientes.Select(r => $"{r.Quantidade} × {r.CapacidadeM3:0.###} m³ {Opcoes.Tipologias[(int)r.Tipologia].ToLowerInvariant()}"))
                  + $" · capacidade global {_p.CapacidadeGlobal:0.###} m³"
                  + (_p.Classe is { } c ? $" · Classe {c}" : "");
            string[] linhas =
            [
                _p.Designacao,
                string.Join(", ", new[] { _p.Morada, _p.Concelho }.Where(x => !string.IsNullOrWhiteSpace(x))),
                recipientes,
                "Espaço " + (_p.Espaco == "Publico" ? "público" : "privado"),
            ];
            // Blank entries, such as a missing address, are dropped instead of leaving empty
            // lines.
            return string.Join(Environment.NewLine, linhas.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }

    /// <summary>Cálculos online disponíveis.</summary>
    public IReadOnlyList<CalculoOnline> Calculos => NordeRioOnline.Calculos;
    [ObservableProperty] private string _estadoGuardar = "", _novaNota = "", _novoDocumento = "";
    public ObservableCollection<Nota> Notas { get; } = [];
    public ObservableCollection<Alteracao> Historico { get; } = [];
    public string[] Estados => Opcoes.Estados;
    public string[] PendentesDe => Opcoes.PendentesDe;
    public string[] Espacos => Opcoes.Espacos;
    /// <summary>
    /// True when the chosen entry of Estados is the pending state; OnEstadoChanged raises this
    /// property's notification because it is derived.
    /// </summary>
    public bool EPendente => Opcoes.Estado(Estado) == EstadoProcesso.Pendente;

    partial void OnEstadoChanged(int value) => OnPropertyChanged(nameof(EPendente));

    /// <summary>Quantos dos documentos exigidos já foram entregues.</summary>
    public string PendentesDocumentos
    {
        get
        {
            // With no documents, a message replaces the "0 de 0" count.
            if (Documentos.Count == 0) return "Sem documentos exigidos.";
            var entregues = Documentos.Count(d => d.Entregue);
            return $"{entregues} de {Documentos.Count} entregues";
        }
    }

    public DetalheViewModel(Gabinete g, string id, Action mudou) { _g = g; _mudou = mudou; Id = id; Carregar(); }

    private void Carregar()
    {
        // An unknown id throws, so the constructor fails instead of showing an empty case.
        _p = _g.Obter(Id) ?? throw new InvalidOperationException("Processo inexistente.");
        RefProjetista = _p.RefProjetista; RefAdjudicante = _p.RefAdjudicante; EntidadeAdjudicante = _p.EntidadeAdjudicante;
        Designacao = _p.Designacao; Tipo = _p.Tipo; Morada = _p.Morada; Concelho = _p.Concelho;
        Espaco = _p.Espaco == "Publico" ? 1 : 0;
        EntidadeLicenciadora = _p.EntidadeLicenciadora;
        Estado = Opcoes.Indice(_p.Estado);
        // A case without PendenteDe shows index 0.
        PendenteDe = (int?)_p.PendenteDe ?? 0;
        Responsavel = _p.Responsavel; Contactos = _p.Contactos;
        Origem = _p.Origem is null ? "" : "Origem: " + _p.Origem;

        Recipientes.Clear();
        // Capacity is converted from double to decimal for editing; GuardarRecipientes converts it
        // back.
        foreach (var r in _p.Recipientes) Recipientes.Add(new() { Tipologia = (int)r.Tipologia, Quantidade = r.Quantidade, Capacidade = (decimal)r.CapacidadeM3 });
        AtualizarClasse();

        var pedidos = _g.Pedidos(Id);
        Pedidos.Clear();
        // Adds one row per Via even when no request is stored; a missing request gets
        // Opcoes.Indice(null) and empty numbers.
        foreach (Via via in Enum.GetValues<Via>())
        {
            var p = pedidos.FirstOrDefault(x => x.Via == via);
            Pedidos.Add(new() { Via = via, Estado = Opcoes.Indice(p?.Estado), NumeroProcesso = p?.NumeroProcesso, NumeroAlvara = p?.NumeroAlvara });
        }
        CarregarDocumentos();

        Notas.Clear();
        foreach (var n in _g.Notas(Id)) Notas.Add(n);
        Historico.Clear();
        foreach (var h in _g.Historico(Id)) Historico.Add(h);
        // DadosParaCalculo reads _p rather than a backing field, so it must be notified after each
        // reload.
        OnPropertyChanged(nameof(DadosParaCalculo));
    }

    [RelayCommand] private void AbrirCalculo(CalculoOnline c) => Navegador.Abrir(c.Endereco);
    /// <summary>
    /// CriarPasta returns the case folder path, and the "2_Projeto" subfolder inside it is opened.
    /// </summary>
    [RelayCommand] private void AbrirProjeto() => Explorador.Abrir(Path.Combine(_g.CriarPasta(_p), "2_Projeto"));

    private void CarregarDocumentos()
    {
        Documentos.Clear();
        // Each row receives Gabinete, to save its own changes, and a callback that updates the
        // delivered count and then runs _mudou.
        foreach (var d in _g.Documentos(Id)) Documentos.Add(new(d, _g, () => { OnPropertyChanged(nameof(PendentesDocumentos)); _mudou(); }));
        OnPropertyChanged(nameof(PendentesDocumentos));
    }

    private void AtualizarClasse()
    {
        if (_p.Classe is { } c)
        {
            ClasseTexto = $"Classe {c} · {_p.CapacidadeGlobal:0.###} m³ · {ClassificacaoInstalacao.EntidadeLicenciadora(c)} · {ClassificacaoInstalacao.Descricao(ClassificacaoInstalacao.Regime(c))}";
            // The warning appears only when the stored class differs from the computed one.
            ClasseAviso = _p.ClasseDiverge ? "O Excel dizia " + _p.ClasseEscrita + "." : "";
        }
        else { ClasseTexto = "Classe por calcular — acrescente os recipientes."; ClasseAviso = ""; }
    }

    [RelayCommand]
    private void Guardar()
    {
        // Without a designation nothing is written and only the message is shown.
        if (string.IsNullOrWhiteSpace(Designacao)) { EstadoGuardar = "A designação é obrigatória."; return; }
        _p.RefProjetista = RefProjetista; _p.RefAdjudicante = RefAdjudicante; _p.EntidadeAdjudicante = EntidadeAdjudicante;
        _p.Designacao = Designacao; _p.Tipo = Tipo; _p.Morada = Morada; _p.Concelho = Concelho;
        _p.Espaco = Espaco == 1 ? "Publico" : "Privado";
        _p.EntidadeLicenciadora = EntidadeLicenciadora;
        _p.Estado = Opcoes.Estado(Estado);
        // PendenteDe is kept only when the state is Pendente; any other state clears it.
        _p.PendenteDe = _p.Estado == EstadoProcesso.Pendente ? (PendenteDe)PendenteDe : null;
        _p.Responsavel = Responsavel; _p.Contactos = Contactos;
        _g.Guardar(_p);
        EstadoGuardar = "Guardado.";
        // The reload brings back stored values, the recomputed class and the new history entries.
        Carregar();
        _mudou();
    }

    [RelayCommand] private void AcrescentarRecipiente() => Recipientes.Add(new());
    [RelayCommand] private void RetirarRecipiente(RecipienteVm r) => Recipientes.Remove(r);

    [RelayCommand]
    private void GuardarRecipientes()
    {
        // Rows with no quantity or capacity, a capacity of zero or less, or a quantity below 1 are
        // dropped without a message and disappear after the reload. The filter guarantees that the
        // .Value reads are not null.
        var norma = Recipientes
            .Where(r => r.Capacidade is > 0 && r.Quantidade is >= 1)
            .Select(r => new RecipienteProcesso { Tipologia = (Tipologia)r.Tipologia, Quantidade = (int)r.Quantidade!.Value, CapacidadeM3 = (double)r.Capacidade!.Value })
            .ToList();
        _g.GuardarRecipientes(Id, norma);
        Carregar(); _mudou();
    }

    [RelayCommand]
    private void GuardarPedido(PedidoVm p)
    {
        // Only the history is reloaded; the request rows keep their edited values.
        _g.GuardarPedido(Id, p.Via, Opcoes.EstadoPedido(p.Estado), p.NumeroProcesso, p.NumeroAlvara);
        _mudou();
        Historico.Clear();
        foreach (var h in _g.Historico(Id)) Historico.Add(h);
    }

    [RelayCommand]
    private void AcrescentarNota()
    {
        // A blank note is ignored and the field is left unchanged.
        if (string.IsNullOrWhiteSpace(NovaNota)) return;
        _g.AcrescentarNota(Id, NovaNota, null);
        NovaNota = "";
        _mudou();
        Notas.Clear();
        foreach (var n in _g.Notas(Id)) Notas.Add(n);
    }
    [RelayCommand]
    private void AcrescentarDocumento()
    {
        // ViaNovoDocumento is an index into Vias, cast to Via in the same order.
        _g.AcrescentarDocumento(Id, (Via)ViaNovoDocumento, NovoDocumento);
        NovoDocumento = "";
        _mudou();
        CarregarDocumentos();
    }

    [RelayCommand]
    private void RetirarDocumento(DocumentoVm d)
    {
        // If the removal is refused, the list stays as it is and _mudou is not called.
        if (!_g.RetirarDocumento(d.Documento.Id)) return;
        CarregarDocumentos();
        _mudou();
    }
    [RelayCommand] private void AbrirPasta() => Explorador.Abrir(_g.CriarPasta(_p));
}
