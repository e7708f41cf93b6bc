/*
 * Defines the immutable input and output records for one annual calculation: CenarioDaa holds a
 * scenario's amounts and dependants count, and ResultadoDaa holds the computed figures, including
 * an optional ResultadoIrpfm.
 */
namespace BRABELIX.Contracts;

/// <summary>
/// Trailing parameters default to zero, so callers may omit them; the nullable
/// InstrucaoDedutivelPorBeneficiario lets null differ from zero.
/// </summary>
public sealed record CenarioDaa(
    int Ano,
    decimal RendimentosTributaveis,
    decimal ContribuicaoPrevidenciaria,
    int Dependentes,
    decimal PrevidenciaPrivada,
    decimal Saude,
    decimal Instrucao,
    decimal ImpostoRetidoFonte,
    decimal ImpostoPago = 0m,
    decimal DoacaoEcaIdoso = 0m,
    decimal RendaAmpla16A = 0m,
    decimal RendimentoExcluido16A = 0m,
    decimal IrExclusivoFonte = 0m,
    decimal IrDefinitivo = 0m,
    decimal Dividendos = 0m,
    decimal IrrfDividendos = 0m,
    string Caso = "",
    decimal? InstrucaoDedutivelPorBeneficiario = null);

public sealed record ResultadoDaa(
    decimal DeducaoCompleta,
    decimal DeducaoSimplificada,
    string Modelo,
    decimal Base,
    decimal ImpostoCompleto,
    decimal ImpostoSimplificado,
    decimal Imposto,
    decimal Reducao11A,
    decimal DeducaoIncentivada,
    decimal ImpostoDevido,
    decimal RetidoEPago,
    decimal SaldoDaa,
    ResultadoIrpfm? Irpfm,
    decimal SaldoFinal,
    decimal InstrucaoDeduzida = 0m,
    decimal InstrucaoForaDoLimite = 0m);
