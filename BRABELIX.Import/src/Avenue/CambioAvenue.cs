namespace BRABELIX.Import.Avenue;

/// <summary>Um recibo de câmbio da Avenue (arquivo <c>cambio.csv</c>).</summary>
public sealed record CambioAvenue(string DataIso, bool CompraDeDolar, decimal ValorBrl, decimal ValorUsd,
    decimal TaxasBrl, decimal CotacaoAvenue, string Arquivo, bool TaxasEstimadas = false);
