namespace BRABELIX.Import.Avenue;

/// <summary>Uma execução de ordem da nota Avenue.</summary>
public sealed record OperacaoNotaAvenue(
    string Simbolo, string Ticker, string Titulo, string TipoDeConta, string Acao,
    decimal Quantidade, decimal PrecoUsd, string PregaoIso, string LiquidacaoIso,
    decimal Principal, decimal Juros, decimal Comissao, decimal TaxaDeTransacao,
    decimal OutrasTaxas, decimal Liquido, string Arquivo, int Ordem)
{
    /// <summary>Cancelamento de ordem.</summary>
    public bool EhCancelamento => Acao.Contains("Cancel", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive prefix test on Acao, so "Buy" in any casing counts as a purchase. A
    /// cancelled buy whose action text starts with "Buy" also returns true here, so callers that
    /// care should test EhCancelamento as well. An Acao of null throws rather than returning false.
    /// </summary>
    public bool EhCompra => Acao.StartsWith("Buy", StringComparison.OrdinalIgnoreCase);

    /// <summary>Fundos exibem símbolo "X.GB" ou "X.XLON"; o nome costuma trazer "UCITS"/"UCTIS".</summary>
    public bool EhFundo => Titulo.Contains("UCITS", StringComparison.OrdinalIgnoreCase)
        || Titulo.Contains("UCTIS", StringComparison.OrdinalIgnoreCase)
        || Simbolo.EndsWith(".GB", StringComparison.OrdinalIgnoreCase)
        || Simbolo.EndsWith(".XLON", StringComparison.OrdinalIgnoreCase);

    /// <summary>Conferência: Principal + Juros + Comissão + Taxa + Outras = Líquido.</summary>
    public bool Confere => Math.Abs(Principal + Juros + Comissao + TaxaDeTransacao + OutrasTaxas - Liquido) < 0.005m;
}

/// <summary>Nota de corretagem da Avenue.</summary>
public sealed record NotaAvenue(string Arquivo, string ConfirmacaoIso, IReadOnlyList<OperacaoNotaAvenue> Operacoes);
