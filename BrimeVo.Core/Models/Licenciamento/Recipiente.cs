namespace BrimeVo.Core.Models.Licenciamento;

/// <summary>Classe de instalação (DL 267/2002, Anexo I). Geral = acima do limite DGEG.</summary>
public enum ClasseInstalacao { B1, B2, A1, A2, A3, Geral }

/// <summary>Tipologia de recipiente de armazenamento (cada uma com critério próprio).</summary>
public enum Tipologia { Superficial, Enterrado, Recoberto, Garrafas }

/// <summary>
/// Grupo selecionado na ferramenta — tipologia + quantidade + capacidade unitária (m³).
/// Para garrafas, <c>CapacidadeM3</c> é o cap de enchimento (ex.: 11 kg × 20 % / 550 kg·m⁻³ = 0,004 m³).
/// </summary>
public sealed record Recipiente(Tipologia Tipologia, int Quantidade, double CapacidadeM3)
{
}

/// <summary>Regime de licenciamento/comunicação aplicável à classe.</summary>
public enum RegimeLicenciamento
{
    /// <summary>B1 — ficam isentas de licenciamento.</summary>
    Isento,
    /// <summary>B2 — ficam isentas, mas com processo entregue à Câmara antes de iniciar a exploração.</summary>
    Comunicacao,
    /// <summary>Tudo o resto — fica sujeita a licença de exploração.</summary>
    Licenca,
}
