/*
 * Classifies a gas storage site by adding up every container group's capacity and matching the
 * total against fixed thresholds, with sites that hold only bottles judged on a separate scale.
 * Calcular is the entry point. It calls CapacidadeGlobal, then either PelasGarrafas or
 * PelaCapacidade. Extension methods then turn the class into a licensing authority and a regime,
 * and turn a regime or container type into display text. Nothing holds state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrimeVo.Core.Models.Licenciamento;

namespace BrimeVo.Core.Services.Licenciamento;

/// <summary>
/// Motor de classificação de instalações — DL 267/2002 (Regime Jurídico das Instalações
/// de Petróleo e Gás e seu armazenamento à superfície) na redacção actual.
///
/// Regras:
///   • A capacidade global de instalação é a SOMA de tudo o que está montado no local.
///   • Cada grupo de recipientes conta pela quantidade × capacidade unitária.
///   • Se todos os recipientes forem garrafas, aplica-se o critério próprio das garrafas
///     (B1 abaixo do limite, A3 a partir dele).
///   • Acima do limite DGEG a classe é Geral, licenciada pela DGEG.
/// </summary>
public static class ClassificacaoInstalacao
{
    /// <summary>
    /// Thresholds in m³. PelaCapacidade treats each as an exclusive upper bound except
    /// LimiteDgegM3, which is inclusive.
    /// </summary>
    public const double LimiteB1M3    = 1.5;
    public const double LimiteB2M3    = 4.5;
    public const double LimiteA1M3    = 22.2;
    public const double LimiteDgegM3  = 50;
    /// <summary>Capacidade a partir da qual uma instalação só com garrafas passa a A3 (m³).</summary>
    public const double LimiteA3GarrafasM3 = 0.52;

    /// <summary>Soma de todos os recipientes montados no local (m³).</summary>
    public static double CapacidadeGlobal(IEnumerable<Recipiente> recipientes)
        => Math.Round(recipientes.Sum(r => Math.Max(0, r.Quantidade) * Math.Max(0, r.CapacidadeM3)), 3);

    /// <summary>Resolve a classe aplicável. <c>null</c> se não houver recipientes.</summary>
    public static ClasseInstalacao? Calcular(IReadOnlyCollection<Recipiente> recipientes)
    {
        // Negative quantities or capacities count as zero, and the total is rounded to three
        // decimals. For example, 3 × 0.5 gives 1.5, which is B2 and not B1.
        var total = CapacidadeGlobal(recipientes);
        // An empty list, or groups that all total zero, yield null instead of a class.
        if (total <= 0) return null;
        // A single non-bottle group sends the whole site through PelaCapacidade.
        return recipientes.All(r => r.Tipologia == Tipologia.Garrafas)
            ? PelasGarrafas(total)
            : PelaCapacidade(total);
    }

    /// <summary>
    /// For example, 22.2 gives A2, 50 still gives A2, and 50.001 gives Geral. A3 never comes from
    /// this scale.
    /// </summary>
    public static ClasseInstalacao PelaCapacidade(double totalM3) => totalM3 switch
    {
        < LimiteB1M3                  => ClasseInstalacao.B1,
        >= LimiteB1M3 and < LimiteB2M3 => ClasseInstalacao.B2,
        >= LimiteB2M3 and < LimiteA1M3 => ClasseInstalacao.A1,
        >= LimiteA1M3 and <= LimiteDgegM3 => ClasseInstalacao.A2,
        _ => ClasseInstalacao.Geral,
    };

    /// <summary>Instalações só com garrafas — critério próprio pela capacidade total.</summary>
    public static ClasseInstalacao PelasGarrafas(double totalM3)
        => totalM3 < LimiteA3GarrafasM3 ? ClasseInstalacao.B1 : ClasseInstalacao.A3;

    /// <summary>Entidade licenciadora correspondente à classe.</summary>
    public static string EntidadeLicenciadora(this ClasseInstalacao c)
        => c == ClasseInstalacao.Geral ? "DGEG" : "Câmara Municipal";

    /// <summary>Regime de licenciamento pelo título I do Anexo I.</summary>
    public static RegimeLicenciamento Regime(this ClasseInstalacao c) => c switch
    {
        ClasseInstalacao.B1 => RegimeLicenciamento.Isento,
        ClasseInstalacao.B2 => RegimeLicenciamento.Comunicacao,
        _                   => RegimeLicenciamento.Licenca,
    };

    /// <summary>
    /// Any regime besides Isento and Comunicacao falls to the licence text.
    /// </summary>
    public static string Descricao(this RegimeLicenciamento r) => r switch
    {
        RegimeLicenciamento.Isento       => "Isenta de licenciamento",
        RegimeLicenciamento.Comunicacao  => "Isenta, mas entrega processo à Câmara Municipal antes de explorar",
        _                                => "Sujeita a licença de exploração",
    };

    /// <summary>
    /// The default arm covers Garrafas and any undefined enum value.
    /// </summary>
    public static string Nome(this Tipologia t) => t switch
    {
        Tipologia.Superficial => "Superficial",
        Tipologia.Enterrado   => "Enterrado",
        Tipologia.Recoberto   => "Recoberto",
        _                     => "Garrafas",
    };
}
