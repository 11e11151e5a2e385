/*
 * LeitorXlsx (shared and inline strings, gaps, column letters) and ImportacaoExcel (header
 * matching, warnings, what exists already, and creating only the new lines).
 */
using BrimeVo.Processos;
using Xunit;

namespace BrimeVo.Tests;

public class XlsxTestes
{
    [Fact]
    public void Le_a_primeira_folha_com_textos_partilhados_inline_e_lacunas()
    {
        // The default SpreadsheetML namespace, shared by every sheet part below.
        const string M = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        // The workbook's only sheet points through rId7 to dados.xml. The decoy a.xml, with
        // "errada", proves the reader follows that relationship and not the first worksheet file.
        // Shared string 1 is rich text whose runs "u" and "m" must be joined.
        var xlsx = Ambiente.Zip("livro.xlsx",
            ("xl/workbook.xml", $"<workbook {M} xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Dados\" r:id=\"rId7\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Target=\"worksheets/dados.xml\"/></Relationships>"),
            ("xl/worksheets/a.xml", $"<worksheet {M}><sheetData><row><c t=\"inlineStr\"><is><t>errada</t></is></c></row></sheetData></worksheet>"),
            ("xl/worksheets/dados.xml", $"<worksheet {M}><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"inlineStr\"><is><t>in</t><t>line</t></is></c><c r=\"AA1\"><v>2.5</v></c></row><row r=\"2\"/><row r=\"3\"><c t=\"s\"><v>0</v></c><c t=\"s\"><v>9</v></c></row></sheetData></worksheet>"),
            ("xl/sharedStrings.xml", $"<sst {M}><si><t>zero</t></si><si><r><t>u</t></r><r><t>m</t></r></si></sst>"));

        var linhas = LeitorXlsx.Ler(xlsx);

        Assert.Equal(3, linhas.Count);
        // Cell AA1 is column index 26, so row 1 has 27 slots, and gaps such as B1 are filled with
        // "".
        Assert.Equal(27, linhas[0].Length);
        Assert.Equal(("um", "", "inline", "2.5"), (linhas[0][0], linhas[0][1], linhas[0][2], linhas[0][26]));
        Assert.Empty(linhas[1]);
        // Cells without an r attribute are placed one after another. The out-of-range shared index
        // 9 comes back as the raw "9".
        Assert.Equal(["zero", "9"], linhas[2]);
        // Coluna ignores letter case and returns -1 when the reference has no letters.
        Assert.Equal((0, 25, 26, 27, -1), (LeitorXlsx.Coluna("a1"), LeitorXlsx.Coluna("Z9"), LeitorXlsx.Coluna("AA3"), LeitorXlsx.Coluna("AB1"), LeitorXlsx.Coluna("12")));
    }

    [Fact]
    public void Importacao_casa_os_titulos_avisa_do_que_nao_serve_e_cria_so_os_novos()
    {
        var g = Ambiente.GabineteNovo();
        g.Criar(new Processo { RefProjetista = "R0", Designacao = "Antigo" });
        // The headers differ in case, spacing and accents from the expected titles. "Outra"
        // matches nothing and is ignored.
        var xlsx = Ambiente.Xlsx("Processos_Obra.xlsx",
            ["  NO REF. PROJETISTA ", "designacao", "Espaço", "estado do processo", "CLASSE", "tipologia", "Quantidade", "capacidade (m3)", "Outra"],
            ["R1", "Casa", "Público", "Concluído", "a1", "enterrado", "2", "5,5", "x"],
            ["", "", "", "", "", "", "", "", "sem designação"],
            ["R2", "Loja", "", "Parado", "", "Balão", "", "1"],
            ["R3", "Oficina", "", "", "", "", "1", "muito"],
            ["R0", "Antigo"]);

        // "Obra" becomes the contracting entity of every line.
        var linhas = ImportacaoExcel.Ler(xlsx, "Obra", g);

        // Line numbers are sheet rows, with the header as row 1. Row 3 is skipped because it has
        // no designation.
        Assert.Equal([2, 4, 5, 6], linhas.Select(l => l.Linha));
        var casa = linhas[0].Processo;
        // "Público" is stored as "Publico". The global capacity is 2 × 5,5 = 11, read with a comma
        // decimal. The origin records the file name and row.
        Assert.Equal(("R1", "Publico", EstadoProcesso.Concluido, "a1", 11.0, "Obra", "Processos_Obra.xlsx, linha 2"),
            (casa.RefProjetista, casa.Espaco, casa.Estado, casa.ClasseEscrita, casa.CapacidadeGlobal, casa.EntidadeAdjudicante, casa.Origem));
        Assert.False(casa.ClasseDiverge);
        Assert.Empty(linhas[0].Avisos);
        // Unknown values produce warnings instead of dropping the line.
        Assert.Equal(["Estado desconhecido: Parado", "Tipologia desconhecida: Balão"], linhas[1].Avisos);
        Assert.Equal(["Capacidade não é um número: muito"], linhas[2].Avisos);
        // A capacity that is not a number leaves the line with no recipients.
        Assert.Empty(linhas[2].Processo.Recipientes);
        // R0 is flagged because a process with that reference already exists.
        Assert.Equal([false, false, false, true], linhas.Select(l => l.JaExiste));

        // Aplicar creates only the three new lines, so the total goes from one process to four.
        Assert.Equal(3, ImportacaoExcel.Aplicar(g, linhas));
        Assert.Equal(4, g.Listar().Count);
        // A sheet whose only header ("Morada") matches no known title is refused; the contracting
        // entity may be null.
        Assert.Throws<InvalidDataException>(() => ImportacaoExcel.Ler(Ambiente.Xlsx("x.xlsx", ["Morada"], ["Rua"]), null, g));
    }
}
