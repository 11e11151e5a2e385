/*
 * The main window's jobs, each started as the program starts it and read from what
 * the window shows.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BrimeVo.Desktop;
using BrimeVo.Processos;
using BrimeVo.Core.Models.Licenciamento;
using Xunit;

namespace BrimeVo.Tests;

/// <summary>
/// Each test starts the window through Janela: Nova deletes the settings folder for a first start,
/// Com saves a gabinete and author first, and a plain new Janela reads whatever settings are left,
/// which is how remembered values are checked. Settings and the error log live under the
/// XDG_CONFIG_HOME that Ambiente points at its temporary folder, shared by every test, which run
/// one at a time. File pickers are answered by the Pasta, Excel and Pedido fields set before a
/// click, and results are read from the texts the window shows.
/// </summary>
public class JanelaTestes
{
    /// <summary>
    /// Reads the saved settings file as raw JSON text, so tests check what was written and not a
    /// reloaded object.
    /// </summary>
    private static string Definicoes => File.ReadAllText(Path.Combine(BrimeVo.Desktop.Definicoes.Pasta, "definicoes.json"));

    [AvaloniaFact]
    public void Arranque_sem_definicoes_mostra_os_cartoes_e_guarda_definicoes_e_erros_na_pasta_da_aplicacao()
    {
        using var j = Janela.Nova();

        var textos = j.Textos();
        Assert.Contains("Escolha a pasta do gabinete", textos);
        Assert.Contains("Nenhuma pasta escolhida", textos);
        // Three bullet lines, one per calculation in NordeRioOnline.Calculos.
        Assert.Equal(3, textos.Count(t => t.StartsWith("• ")));
        Assert.Contains("• Rede de Gás — dimensionamento da rede, perdas de carga e memória de cálculo", textos);
        // Novo processo stays disabled until a gabinete is chosen.
        Assert.False(j.Botao("Novo processo").IsEffectivelyEnabled);
        // The settings folder sits under the config folder that Ambiente set as XDG_CONFIG_HOME.
        Assert.StartsWith(Path.Combine(Ambiente.Raiz, "config", "VALRIDORProcessos"), BrimeVo.Desktop.Definicoes.Pasta);
        Assert.Contains("\"Autor\"", Definicoes);

        // Erros.Registar appends to erros.log in the same folder as the settings.
        Erros.Registar("Teste", new InvalidOperationException("falhou aqui"));
        Assert.Contains("falhou aqui", File.ReadAllText(Path.Combine(BrimeVo.Desktop.Definicoes.Pasta, "erros.log")));
    }

    [AvaloniaFact]
    public void Escolher_pasta_cria_o_gabinete_e_a_pasta_fica_lembrada()
    {
        // The folder does not exist yet; choosing it creates the gabinete and its database file.
        var pasta = Path.Combine(Ambiente.PastaNova(), "Gabinete");
        using (var j = Janela.Nova())
        {
            j.Pasta = pasta;
            j.Clicar("Escolher pasta…");

            Assert.True(File.Exists(Path.Combine(pasta, Gabinete.FicheiroBase)));
            Assert.Contains(pasta, j.Textos());
            Assert.Contains("0 de 0 processos", j.Textos());
            Assert.DoesNotContain("Escolha a pasta do gabinete", j.Textos());
            Assert.True(j.Botao("Novo processo").IsEffectivelyEnabled);
        }

        // A second window without Nova or Com reads the settings the first saved, so it shows the
        // same folder; the new gabinete already has the embedded matrix.
        using var outra = new Janela();
        Assert.Contains(pasta, outra.Textos());
        Assert.NotEmpty(Gabinete.Abrir(pasta, "x").Matriz(ClasseInstalacao.A1));
    }

    [AvaloniaFact]
    public void Quem_trabalha_fica_nas_definicoes_e_assina_o_historico()
    {
        var g = Ambiente.GabineteNovo("Ana");
        var p = g.Criar(new Processo { Designacao = "Casa" });
        using var j = Janela.Com(g);

        // The new author is written to the settings at once and signs the next history row.
        j.Escrever(j.Campo<TextBox>("Quem trabalha:"), "Bruno");
        j.Escrever(j.Campo<TextBox>("Morada"), "Rua A");
        j.Clicar("Guardar");

        Assert.Contains("\"Autor\": \"Bruno\"", Definicoes);
        Assert.Equal("Bruno", g.Historico(p.Id)[0].Autor);

        // The database file is overwritten with 4096 'x' characters; changing the author
        // afterwards leads to the "could not open" message shown in the window instead of an
        // exception.
        File.WriteAllText(Path.Combine(g.Pasta, Gabinete.FicheiroBase), new string('x', 4096));
        j.Escrever(j.Campo<TextBox>("Quem trabalha:"), "Carla");
        Assert.Contains(j.Textos(), t => t.StartsWith("Não foi possível abrir a pasta: "));
    }

    [AvaloniaFact]
    public void A_lista_procura_enquanto_se_escreve_filtra_pelo_estado_e_conta()
    {
        var g = Ambiente.GabineteNovo();
        // Casa Norte at 2 m³ calculates B2; Armazém Sul is written A2 but 10 m³ calculates A1, so
        // its row shows both.
        g.Criar(new Processo { Designacao = "Casa Norte", Concelho = "Braga", EntidadeAdjudicante = "Gás Norte", Recipientes = [new() { CapacidadeM3 = 2 }] });
        g.Criar(new Processo
        {
            Designacao = "Armazém Sul", Concelho = "Faro", Estado = EstadoProcesso.Pendente, PendenteDe = PendenteDe.Vistoria,
            ClasseEscrita = "A2", Recipientes = [new() { CapacidadeM3 = 10 }],
        });
        g.Criar(new Processo { Designacao = "Escola", Estado = EstadoProcesso.Concluido });
        using var j = Janela.Com(g);
        var lista = j.Lista<ProcessoItem>();

        Assert.Contains("3 de 3 processos", j.Textos());
        // A row shows designação, then concelho and entity joined by " · ", the state, any class
        // note, and last the class.
        Assert.Equal(["Casa Norte", "Braga · Gás Norte", "Em curso", "B2"], j.Linhas(lista)[1]);
        Assert.Equal(["Armazém Sul", "Faro", "Pendente · Vistoria", "Classe escrita A2, calculada A1", "A1"], j.Linhas(lista)[0]);

        var procura = Janela.Visiveis<TextBox>(j.W).First(t => t.Watermark?.StartsWith("Procurar") == true);
        // Lowercase "faro" finds Concelho "Faro", so search ignores case and covers the concelho;
        // the count follows the filter.
        j.Escrever(procura, "faro");
        Assert.Equal(["Armazém Sul"], j.Processos());
        Assert.Contains("1 de 3 processos", j.Textos());
        j.Escrever(procura, "");

        var filtro = Janela.Visiveis<ComboBox>(j.W).First(c => c.Items[0] as string == "Todos");
        // Filter indices 1 to 5 give these lists; index 5 shows the process whose written class
        // differs from the calculated one, as the import test also relies on.
        string[][] esperados = [["Casa Norte"], ["Armazém Sul"], ["Escola"], [], ["Armazém Sul"]];
        for (var i = 1; i <= 5; i++)
        {
            j.Escolher(filtro, i);
            Assert.Equal(esperados[i - 1], j.Processos());
            Assert.Contains($"{esperados[i - 1].Length} de 3 processos", j.Textos());
        }
    }

    [AvaloniaFact]
    public void Novo_processo_cria_a_pasta_e_fica_escolhido()
    {
        var g = Ambiente.GabineteNovo();
        using var j = Janela.Com(g);

        // The new process is named "Novo processo", selected at index 0, and its folder gets every
        // subfolder in Gabinete.Subpastas.
        j.Clicar("Novo processo");

        Assert.Equal(["Novo processo"], j.Processos());
        Assert.Equal(0, ((ListBox)j.Lista<ProcessoItem>()).SelectedIndex);
        Assert.Contains("1 de 1 processos", j.Textos());
        Assert.Contains("Classe por calcular — acrescente os recipientes.", j.Textos());
        Assert.Equal(Gabinete.Subpastas, Directory.GetDirectories(Path.Combine(g.Pasta, "Novo processo")).Select(Path.GetFileName).Order());
    }

    [AvaloniaFact]
    public void Importar_Excel_mostra_a_previsao_e_importa_os_novos()
    {
        var g = Ambiente.GabineteNovo();
        g.Criar(new Processo { RefProjetista = "R0", Designacao = "Já cá estava" });
        using var j = Janela.Com(g);
        // R0 already exists; R2 is written B2 though 10 m³ calculates A1, making the one mismatch;
        // R3's quantity "dois" gives the message at 721; R1 to R3 are new.
        j.Excel = Ambiente.Xlsx("Processos_Obra_X.xlsx",
            ["Nº ref. projetista", "Designação", "Estado do Processo", "Classe", "Tipologia", "Quantidade", "Capacidade (m³)"],
            ["R1", "Casa Um", "Em curso", "A1", "Superficial", "1", "10"],
            ["R2", "Casa Dois", "Pendente", "B2", "Superficial", "1", "10"],
            ["R3", "Casa Três", "", "", "Superficial", "dois", "2"],
            ["R0", "Já cá estava", "", "", "", "", ""]);

        j.Clicar("Importar Excel…");
        var previsao = j.W.OwnedWindows.Single();
        var textos = j.Textos(previsao);
        Assert.Contains("Processos_Obra_X.xlsx", textos);
        Assert.Contains("4 linhas · 3 novas · 1 já existem · 1 com a Classe a não bater certo", textos);
        Assert.Contains("Quantidade não é um número: dois", textos);
        // The entity is proposed from the file name "Processos_Obra_X.xlsx" as "Obra X" and
        // applied to the imported processes.
        Assert.Equal("Obra X", Janela.Visiveis<TextBox>(previsao).Single().Text);
        j.Clicar("Importar", previsao);

        Assert.Contains("Importados 3 processos de Processos_Obra_X.xlsx; 1 já existiam.", j.Textos());
        // One existing process plus three imported gives four.
        Assert.Equal(4, j.Processos().Count);
        Assert.Equal("Obra X", g.Listar().Single(p => p.RefProjetista == "R1").EntidadeAdjudicante);
        // Filter 5 leaves R2, listed as reference · designação because it has a reference.
        j.Escolher(Janela.Visiveis<ComboBox>(j.W).First(c => c.Items[0] as string == "Todos"), 5);
        Assert.Equal(["R2 · Casa Dois"], j.Processos());

        // A text file named .xlsx cannot be read as a spreadsheet, and the window reports it.
        j.Excel = Path.Combine(Ambiente.PastaNova(), "texto.xlsx");
        File.WriteAllText(j.Excel, "não sou um Excel");
        j.Clicar("Importar Excel…");
        Assert.Contains(j.Textos(), t => t.StartsWith("Não consegui ler o Excel: "));
    }

    [AvaloniaFact]
    public void Importar_pedido_cria_o_processo_com_os_documentos_e_reconhece_o_repetido()
    {
        var g = Ambiente.GabineteNovo();
        using var j = Janela.Com(g);
        // The package has one document at its root and one under 2_Projeto/; after import each
        // sits in the process folder at the path asserted below.
        j.Pedido = Ambiente.Pedido("abc123", "Casa do Pedido", "a.pdf", "2_Projeto/planta.pdf");

        j.Clicar("Importar pedido…");
        Assert.Contains("Processo criado: Casa do Pedido. 2 documento(s) em 1_Cliente_Adjudicante.", j.Textos());
        Assert.Equal(["P-77 · Casa do Pedido"], j.Processos());
        var pasta = g.CaminhoPasta(g.Obter("abc123")!);
        Assert.True(File.Exists(Path.Combine(pasta, "1_Cliente_Adjudicante", "a.pdf")));
        Assert.True(File.Exists(Path.Combine(pasta, "2_Projeto", "planta.pdf")));

        // The same package again is recognised by its process id and leaves the data as it was.
        j.Clicar("Importar pedido…");
        Assert.Contains("O processo «Casa do Pedido» já existia — os dados ficam como estão.", j.Textos());

        // A zip without the request data file is rejected with this message.
        j.Pedido = Ambiente.Zip("outro.zip", ("leia-me.txt", "nada"));
        j.Clicar("Importar pedido…");
        Assert.Contains("Não consegui importar o pedido: Este ficheiro não é um Pedido de Processo do NordeRio.", j.Textos());
    }

    [AvaloniaFact]
    public void Abrir_pasta_abre_a_pasta_do_gabinete()
    {
        var g = Ambiente.GabineteNovo();
        using var j = Janela.Com(g);

        j.Clicar("Abrir pasta");

        // The folder handed to xdg-open is the gabinete's own folder.
        Assert.Equal(g.Pasta, Ambiente.Aberto());
    }

    [AvaloniaFact]
    public void Os_botoes_do_NordeRio_abrem_a_plataforma()
    {
        using var j = Janela.Nova();

        // Both NordeRio buttons open the platform's start page.
        j.Clicar("Conhecer o NordeRio ↗");
        Assert.Equal("https://norderio.example/", Ambiente.Aberto());
        j.Clicar("Cálculos no NordeRio  ↗");
        Assert.Equal("https://norderio.example/", Ambiente.Aberto());
    }
}
