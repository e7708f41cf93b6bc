namespace BRABELIX.Data.Services;

// Tipos de domínio de futuros.

/// <summary>
/// Contribuição de ajustes à margem de garantia, por data e conta, em parcela comum e parcela day trade.
/// </summary>
public sealed record RetencaoDeFuturo(string Data, long? ContaId, decimal Comum, decimal DayTrade);

/// <summary>Saldo de um contrato na abertura do período; <c>Quantidade &gt; 0</c> comprada, caso contrário vendida.</summary>
public sealed record PosicaoDeFuturo(
    long ContratoId, string Codigo, long? ContaId, decimal Quantidade, decimal PrecoMedio,
    decimal CustosEmAberto, string Vencimento)
{
    /// <summary>
    /// Zero counts as not bought, so a zero quantity reports "vendida"; for example, 5 is
    /// "comprada", while 0 and -3 are "vendida".
    /// </summary>
    public bool Comprada => Quantidade > 0m;

    /// <summary>"comprada" ou "vendida", conforme o sinal da quantidade.</summary>
    public string Lado => Comprada ? "comprada" : "vendida";
}

/// <summary>
/// Conjunto dos dados de futuros: resultados, retenções sobre ajustes à margem de garantia,
/// posições na abertura e avisos.
/// </summary>
public sealed record HistoriaDeFuturos(
    IReadOnlyList<ResultadoDeFuturo> Resultados,
    IReadOnlyList<RetencaoDeFuturo> Retencoes,
    IReadOnlyList<PosicaoDeFuturo> Posicoes,
    IReadOnlyList<string> Avisos)
{
    /// <summary>
    /// Record equality compares these lists by reference, so another history with empty lists may
    /// not equal Vazia; check the lists' counts instead.
    /// </summary>
    public static readonly HistoriaDeFuturos Vazia = new([], [], [], []);
}

/// <summary>
/// Resultado de uma linha, com seu nome, em parcela comum e parcela day trade.
/// </summary>
public sealed record ResultadoPorLinha(string Linha, string Nome, decimal Comum, decimal DayTrade);
