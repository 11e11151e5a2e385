/*
 * The rules the jobs rest on: the installation class at each threshold's edge, the bottles-only
 * scale, and the selectors' index mapping.
 */
using BrimeVo.Core.Models.Licenciamento;
using BrimeVo.Core.Services.Licenciamento;
using BrimeVo.Desktop;
using BrimeVo.Processos;
using Xunit;

namespace BrimeVo.Tests;

public class RegrasTestes
{
    /// <summary>
    /// Each row is a single buried tank of the given volume, placed just either side of a
    /// threshold: 1.499 is B1 but 1.5 is B2, and 50 is still A2 while 50.001 is Geral.
    /// </summary>
    [Theory]
    [InlineData(1.499, ClasseInstalacao.B1)]
    [InlineData(1.5, ClasseInstalacao.B2)]
    [InlineData(4.5, ClasseInstalacao.A1)]
    [InlineData(22.2, ClasseInstalacao.A2)]
    [InlineData(50, ClasseInstalacao.A2)]
    [InlineData(50.001, ClasseInstalacao.Geral)]
    public void A_classe_muda_em_cada_limite(double m3, ClasseInstalacao classe)
        => Assert.Equal(classe, ClassificacaoInstalacao.Calcular([new(Tipologia.Enterrado, 1, m3)]));

    [Fact]
    public void So_garrafas_tem_escala_propria_e_sem_capacidade_nao_ha_classe()
    {
        // Bottles follow their own scale: one bottle of 0.519 gives B1, and 130 bottles of 0.004
        // give A3. Adding a small surface tank turns the same bottles into B1.
        Assert.Equal(ClasseInstalacao.B1, ClassificacaoInstalacao.Calcular([new(Tipologia.Garrafas, 1, 0.519)]));
        Assert.Equal(ClasseInstalacao.A3, ClassificacaoInstalacao.Calcular([new(Tipologia.Garrafas, 130, 0.004)]));
        Assert.Equal(ClasseInstalacao.B1, ClassificacaoInstalacao.Calcular([new(Tipologia.Garrafas, 130, 0.004), new(Tipologia.Superficial, 1, 0.1)]));
        // Two cases give no class at all: an empty list, and a recipient with a negative quantity.
        Assert.Null(ClassificacaoInstalacao.Calcular([]));
        Assert.Null(ClassificacaoInstalacao.Calcular([new(Tipologia.Superficial, -2, 5)]));
        Assert.Equal("DGEG", ClasseInstalacao.Geral.EntidadeLicenciadora());
        Assert.Equal(RegimeLicenciamento.Comunicacao, ClasseInstalacao.B2.Regime());
    }

    [Fact]
    public void Os_seletores_passam_de_indice_a_estado_e_volta()
    {
        // For process states, the null state sits at index 4 and index 3 is Cancelado; index 4 and
        // the out-of-range -1 both map back to null.
        Assert.Equal(4, Opcoes.Indice((EstadoProcesso?)null));
        Assert.Null(Opcoes.Estado(4));
        Assert.Null(Opcoes.Estado(-1));
        Assert.Equal(EstadoProcesso.Cancelado, Opcoes.Estado(3));
        Assert.Equal(Opcoes.Estados[1], Nomes.De(EstadoProcesso.Pendente));
        // For request states the null entry sits at index 0, which puts Entregue at 2. Labels come
        // from Nomes.De at the matching index.
        Assert.Equal(0, Opcoes.Indice((EstadoPedido?)null));
        Assert.Equal(2, Opcoes.Indice(EstadoPedido.Entregue));
        Assert.Equal(EstadoPedido.Entregue, Opcoes.EstadoPedido(2));
        Assert.Null(Opcoes.EstadoPedido(0));
        Assert.Equal(Opcoes.EstadosPedido[Opcoes.Indice(EstadoPedido.Arquivado)], Nomes.De(EstadoPedido.Arquivado));
    }
}
