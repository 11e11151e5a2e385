/*
 * The detail of a process, worked through its tabs in the main window.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BrimeVo.Desktop;
using BrimeVo.Processos;
using Xunit;

namespace BrimeVo.Tests;

/// <summary>
/// Each test gives a fresh process its own gabinete folder and starts the main window the way the
/// program starts, with that gabinete and author saved in the settings. It then works one tab of
/// the detail through the Janela helpers: write a field, pick an option, click a button found by
/// its text. After each action the UI dispatcher runs, so the test reads back what the window shows
/// and what Gabinete stored only once bindings and commands have settled. Links and folders are
/// checked through the logging xdg-open that Ambiente puts first on PATH, read and cleared by
/// Ambiente.Aberto.
/// </summary>
public class DetalheTestes
{
    /// <summary>
    /// A new gabinete for each test instance, so other tests' processes never show in the list;
    /// "Ana" is the author that history rows and notes are expected to carry.
    /// </summary>
    private readonly Gabinete _g = Ambiente.GabineteNovo("Ana");

    /// <summary>
    /// The process is stored before the window starts, so the window's first load already lists it;
    /// criado returns the stored process with its Id for querying Gabinete directly afterwards.
    /// </summary>
    private Janela Abrir(Processo p, out Processo criado)
    {
        criado = _g.Criar(p);
        return Janela.Com(_g);
    }

    /// <summary>
    /// The visual container of row i, used to scope a search for controls to one row, such as the
    /// state ComboBox and number TextBox of the Câmara request line.
    /// </summary>
    private static Visual Linha(ItemsControl lista, int i) => lista.ContainerFromIndex(i)!;

    [AvaloniaFact]
    public void Dados_guarda_os_campos_e_recusa_a_designacao_em_branco()
    {
        using var j = Abrir(new Processo { Designacao = "Casa", Concelho = "Braga" }, out var p);
        Assert.Equal("Braga", j.Campo<TextBox>("Concelho").Text);
        Assert.DoesNotContain("À espera de", j.Textos());

        j.Escrever(j.Campo<TextBox>("Morada"), "Rua Nova 1");
        j.Escolher(j.Campo<ComboBox>("Estado do Processo"), 1);
        j.Escolher(j.Campo<ComboBox>("À espera de"), 3);
        j.Clicar("Guardar");

        Assert.Contains("Guardado.", j.Textos());
        // Column 2 of the first list row joins the state and what it waits for with " · ", so the
        // list reflects the save.
        Assert.Equal("Pendente · Vistoria", j.Linhas(j.Lista<ProcessoItem>())[0][2]);
        // The three newest history rows are the three changed fields; they are sorted before
        // comparing so the test does not rely on their order within one save.
        Assert.Equal(["À espera de", "Estado do Processo", "Morada"], _g.Historico(p.Id).Take(3).Select(h => h.Campo).Order());

        // A single space counts as blank: the message appears and the stored designação stays
        // "Casa".
        j.Escrever(j.Campo<TextBox>("Projeto / Cliente Final"), " ");
        j.Clicar("Guardar");
        Assert.Contains("A designação é obrigatória.", j.Textos());
        Assert.Equal("Casa", _g.Obter(p.Id)!.Designacao);
    }

    [AvaloniaFact]
    public void Instalacao_calcula_a_classe_dos_recipientes_e_os_documentos_seguem_na()
    {
        using var j = Abrir(new Processo { Designacao = "Casa" }, out _);
        j.Separador("Instalação");
        // Each added recipient row shows two number inputs, so indices 0 to 4 set row one to 2 ×
        // 2.45, row two to 1 × 10 and only the quantity of row three, which keeps no capacity.
        for (var i = 0; i < 3; i++) j.Clicar("Acrescentar recipiente");
        var numeros = Janela.Visiveis<NumericUpDown>(j.W).ToList();
        numeros[0].Value = 2; numeros[1].Value = 2.45m;
        numeros[2].Value = 1; numeros[3].Value = 10;
        numeros[4].Value = 1;
        j.Clicar("Guardar e calcular a Classe");

        Assert.Contains("Classe A1 · 14.9 m³ · Câmara Municipal · Sujeita a licença de exploração", j.Textos());
        Assert.Equal(4, Janela.Visiveis<NumericUpDown>(j.W).Count());
        j.Separador("Documentos");
        Assert.Contains("Parecer da ANEPC", j.Textos());

        j.Separador("Instalação");
        // Removing the last row leaves the 2.45 m³ row; with quantity 1 that is 2.45 m³, class B2,
        // and the Documentos tab then lists the communication to the Câmara.
        j.Clicar(Janela.Visiveis<Button>(j.W).Where(b => Janela.Texto(b.Content) == "Retirar").Last());
        Janela.Visiveis<NumericUpDown>(j.W).First().Value = 1;
        j.Clicar("Guardar e calcular a Classe");
        Assert.Contains("Classe B2 · 2.45 m³ · Câmara Municipal · Isenta, mas entrega processo à Câmara Municipal antes de explorar", j.Textos());
        j.Separador("Documentos");
        Assert.Contains("Comunicação à Câmara Municipal", j.Textos());
    }

    [AvaloniaFact]
    public void Pedidos_uma_linha_por_via_guardada_com_historico()
    {
        using var j = Abrir(new Processo { Designacao = "Casa" }, out var p);
        j.Separador("Pedidos");
        var lista = j.Lista<PedidoVm>();
        // One row per via in this fixed order, shown before any request has been saved.
        Assert.Equal(["Câmara Municipal", "Obra (RJUE)", "DGEG", "IPQ", "Outra"], j.Linhas(lista).Select(l => l[0]));

        j.Escolher(Janela.Visiveis<ComboBox>(Linha(lista, 0)).Single(), 2);
        j.Escrever(Janela.Visiveis<TextBox>(Linha(lista, 0)).First(), "CM-123");
        j.Clicar("Guardar", Linha(lista, 0));

        // Only the via that was saved has a stored request, and its two history rows are named
        // after that via.
        var pedido = _g.Pedidos(p.Id).Single();
        Assert.Equal((Via.Camara, EstadoPedido.Entregue, "CM-123"), (pedido.Via, pedido.Estado, pedido.NumeroProcesso));
        Assert.Equal(["N.º processo Câmara Municipal", "Pedido Câmara Municipal"], _g.Historico(p.Id).Take(2).Select(h => h.Campo).Order());
    }

    [AvaloniaFact]
    public void Documentos_marca_entregues_acrescenta_e_retira_so_os_acrescentados()
    {
        // A second process lets the test select away and back later, proving the delivery mark was
        // stored and not only held by the view.
        _g.Criar(new Processo { Designacao = "Outra" });
        // 10 m³ gives class A1, so the tab lists the A1 matrix, whose count is the denominator of
        // the "entregues" line.
        using var j = Abrir(new Processo { Designacao = "Casa", Recipientes = [new() { CapacidadeM3 = 10 }] }, out _);
        j.Separador("Documentos");
        var total = _g.Matriz(Core.Models.Licenciamento.ClasseInstalacao.A1).Count;
        Assert.Contains($"0 de {total} entregues", j.Textos());
        // Matrix documents show no Retirar button; only documents added by hand do.
        Assert.Empty(j.Botoes("Retirar"));

        Janela.Visiveis<CheckBox>(j.Lista<DocumentoVm>()).First().IsChecked = true;
        // The CheckBox was set directly, not through a helper, so Atualizar runs to let the
        // binding and the count update.
        j.Atualizar();
        Assert.Contains($"1 de {total} entregues", j.Textos());

        // The via ComboBox is the one whose first item is "Câmara Municipal"; index 1 is Obra
        // (RJUE), as the added row shows.
        j.Escolher(Janela.Visiveis<ComboBox>(j.W).First(c => Janela.Texto(c.Items[0]) == "Câmara Municipal"), 1);
        j.Escrever(Janela.Visiveis<TextBox>(j.W).First(t => t.Watermark == "Outro documento deste processo"), "Declaração do dono de obra");
        j.Clicar("Acrescentar");
        var linha = j.Linhas(j.Lista<DocumentoVm>()).Single(l => l.Contains("Declaração do dono de obra"));
        Assert.Contains("Obra (RJUE)", linha);
        Assert.Contains("acrescentado", linha);
        Assert.Contains("Retirar", linha);
        j.Clicar(j.Botoes("Retirar").Single());
        Assert.DoesNotContain("Declaração do dono de obra", j.Textos());

        // Selecting the other process and then this one reloads the detail, so the checked box and
        // the count at 244 come from storage.
        var lista = (ListBox)j.Lista<ProcessoItem>();
        j.Escolher(lista, 1);
        j.Escolher(lista, 0);
        j.Separador("Documentos");
        Assert.True(Janela.Visiveis<CheckBox>(j.Lista<DocumentoVm>()).First().IsChecked);
        Assert.Contains($"1 de {total} entregues", j.Textos());
    }

    [AvaloniaFact]
    public void Notas_ficam_com_data_e_autor_e_as_em_branco_nao_entram()
    {
        using var j = Abrir(new Processo { Designacao = "Casa" }, out _);
        j.Separador("Notas");
        var campo = Janela.Visiveis<TextBox>(j.W).First(t => t.Watermark?.StartsWith("Nova nota") == true);

        // A note of only spaces adds no row.
        j.Escrever(campo, "   ");
        j.Clicar("Acrescentar");
        Assert.Empty(j.Linhas(j.Lista<Nota>()));

        j.Escrever(campo, "Ligar ao cliente");
        j.Clicar("Acrescentar");
        var nota = j.Linhas(j.Lista<Nota>()).Single();
        // The first text of a note row is its timestamp and author joined by " · "; the second is
        // the note itself.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d · Ana$", nota[0]);
        Assert.Equal("Ligar ao cliente", nota[1]);
    }

    [AvaloniaFact]
    public void Calculos_mostra_os_dados_e_abre_os_calculos_e_o_projeto()
    {
        using var j = Abrir(new Processo { Designacao = "Casa", Morada = "Rua A", Concelho = "Braga", Recipientes = [new() { CapacidadeM3 = 10 }] }, out var p);
        j.Separador("Instalação");
        // This link on the Instalação tab opens the vaporização calculation; Aberto waits for the
        // logging xdg-open to write it.
        j.Clicar("Ver cálculos ↗");
        Assert.Equal("https://norderio.example/calculos/vaporizacao", Ambiente.Aberto());

        j.Separador("Cálculos");
        // The summary turns the single 10 m³ recipient into "1 × 10 m³" with the same figure as
        // global capacity and class A1.
        Assert.Contains("Casa\nRua A, Braga\nRecipientes: 1 × 10 m³ superficial · capacidade global 10 m³ · Classe A1\nEspaço privado", j.Textos());
        var abrir = j.Botoes("Abrir ↗");
        // One "Abrir ↗" per calculation, in NordeRioOnline.Calculos order, so index 2 is the gas
        // network.
        Assert.Equal(3, abrir.Count);
        j.Clicar(abrir[2]);
        Assert.Equal("https://norderio.example/calculos/rede-gas", Ambiente.Aberto());
        // The button content holds a doubled underscore, which Avalonia shows as one underscore
        // and not as an access key; it opens the 2_Projeto subfolder of the process.
        j.Clicar("Abrir 2__Projeto");
        Assert.Equal(Path.Combine(_g.CaminhoPasta(p), "2_Projeto"), Ambiente.Aberto());
    }

    [AvaloniaFact]
    public void Historico_mostra_cada_mudanca_da_mais_recente_para_a_mais_antiga()
    {
        using var j = Abrir(new Processo { Designacao = "Casa" }, out _);
        j.Escrever(j.Campo<TextBox>("Morada"), "Rua A");
        j.Clicar("Guardar");
        j.Escrever(j.Campo<TextBox>("Morada"), "Rua B");
        j.Clicar("Guardar");

        j.Separador("Histórico");
        // Timestamps are replaced by a marker so the comparison does not depend on the clock; rows
        // read newest first, ending with the creation row.
        var linhas = j.Linhas(j.Lista<Alteracao>()).Select(l => Regex.Replace(l.Single(), @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d", "«quando»"));
        Assert.Equal(["«quando»  Ana  ·  Morada: Rua A  →  Rua B", "«quando»  Ana  ·  Morada:   →  Rua A", "«quando»  Ana  ·  criado:   →  à mão"], linhas);
    }

    [AvaloniaFact]
    public void Abrir_pasta_do_processo_abre_a_sua_pasta()
    {
        using var j = Abrir(new Processo { Designacao = "Casa" }, out var p);

        // The folder handed to xdg-open is the process's own folder as Gabinete.CaminhoPasta
        // computes it.
        j.Clicar("Abrir pasta do processo");

        Assert.Equal(_g.CaminhoPasta(p), Ambiente.Aberto());
    }
}
