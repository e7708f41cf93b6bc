namespace BRABELIX.Contracts;

/// <summary>
/// Cenário de Dividendos PJ — origem da distribuição + valor/PJ + remuneração a PF.
/// Qualifica o motor do spec-M09 sobre a movimentação financeira.
/// </summary>
public sealed record CenarioDividendoPJ(
    M09Origem                Origem,
    decimal                  ValorMensalPorPj,
    M09NumPj                 NumPj,
    M09DistribuicaoVsPresumido DistribuicaoVsPresumido,
    string                   Caso = "",
    /// <summary>True if the lucro pre-dates 2026 and falls under estoque exemption rules.</summary>
    bool                     EstoquePre2026 = false);

/// <summary>
/// Resultado do Dividendo PJ — IRRF 10% / isenção estoque até 31/12/2025 + lucros credenciados.
/// </summary>
public sealed record ResultadoDividendoPJ(
    decimal Irrf,
    /// <summary>Excedente sobre R$ 50 mil mensais (LC 224/2025) — IRRF é retenção na fonte, não encontro de contas; sinaliza o acerto anual na DAA.</summary>
    decimal ExcedenteRenda,
    /// <summary>True quando a competência tem qualquer retenção/IRRF em caixa, mesmo sem imposto do mês, conforme engine canônica.</summary>
    bool RetencaoNoMes);
