namespace BRABELIX.Contracts;

/// <summary>
/// Cenário de Carnê-Leão — tipo de receita + check "remessa ao exterior" + renda bruta + deduções.
/// Qualifica o motor de imposto do Carnê-Leão da movimentação financeira.
/// </summary>
public sealed record CenarioCarne(
    M08Fonte      Fonte,
    M08NumImoveis NumImoveis,
    bool          ComDespesas,
    M08PaisTratado PaisTratado,
    decimal        RendaBruta,
    decimal        Deducoes,
    string         Caso = "",
    /// <summary>Competência do cálculo (ano/mês) — define a tabela progressiva mensal isenta.</summary>
    Competencia?   Competencia = null);

/// <summary>A qual mês a tabela progressiva isenta corresponde. Default: Janeiro de 2026.</summary>
public sealed record Competencia(int Ano, int Mes)
{
    /// <summary>
    /// Shared January 2026 competência. A static readonly instance cannot be a parameter default,
    /// so CenarioCarne.Competencia defaults to null instead of to this value. Record equality
    /// compares Ano and Mes, so a new Competencia(2026, 1) equals this instance.
    /// </summary>
    public static readonly Competencia PadraoJan2026 = new(2026, 1);
}

/// <summary>
/// Resultado do Carnê-Leão — base líquida, imposto devido,
/// crédito do exterior e Redutor do auferimento de capital (PL 1.087/2025, art. 30).
/// </summary>
public sealed record ResultadoCarne(
    decimal BaseLiquida,
    decimal Imposto,
    decimal Credito,
    decimal Reducao = 0m,
    /// <summary>Imposto da tabela progressiva mensal isenta (teto 2026), informativo. 0 = sem referência.</summary>
    decimal ImpostoTabela = 0m);
