/*
 * Holds one company's paid dividends, IRPJ/CSLL due, pre-tax accounting profit and sector, the
 * sector drawn from four fixed values.
 */
namespace BRABELIX.Contracts;

public enum M01Setor
{
    /// <summary>Comércio</summary>
    Comercio,
    /// <summary>Serviços</summary>
    Servicos,
    /// <summary>Comércio E Serviços</summary>
    ComercioServicos,
    /// <summary>Indústria</summary>
    Industria
}

/// <summary>
/// Positional record: equality compares all four values.
/// </summary>
public sealed record DadosPJ(
    decimal DividendosPagos,
    decimal IrpjCsllDevidos,
    decimal LucroContabilAntesTributos,
    M01Setor Setor);
