using System;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Uma operação sobre uma posição cripto: compra, venda, permuta,
/// transferência, airdrop ou staking.
///
/// O tipo decide a mecânica; a força (PM, despacho RF 193486/22)
/// é uma só, comum a todos.
///
/// Permuta é conceito juridicamente distinto de venda (Acórdão
/// 9101-006.708/2024): uma permuta é SEMPRE dupla — quem dá algo
/// recebe outra coisa. Saída de um ativo com entrada de outro a
/// preço de mercado.
///
/// OrigemId: operação nascida da conversão do legado Controle
/// Repasse (cripto_move). Preserva a verdade antes/depois sem
/// duplicar.
///
/// Este é o registro ERGONÔMICO — cripto como palco: símbolo,
/// números nativos, custódia e exchange em texto livre.
/// </summary>
public sealed record CriptoOperacao(
    long Id,
    long CriptoAtivoId,
    string Tipo,                  // Entrada, Saida, Permuta, Transferencia, Airdrop, Staking
    string Data,                  // ISO 8601 UTC
    decimal Quantidade,
    decimal PrecoUnitario,        // em Real; em permuta, valor de mercado / quantidade; 0 em transferência
    decimal Custos,               // taxas em Real
    string? Exchange,             // "ByBit", "Binance", texto livre
    long? OrigemId,
    string CriadoEm,
    string? Custodia = null,      // texto livre; "" ou null é válido (sem custódia informada)

    // — Permuta: segundo par do lançamento composto (campos null quando
    //   tipo != "permuta") —

    long? AtivoRecebidoId = null,
    decimal? QuantidadeRecebida = null,
    decimal? ValorMercadoPermuta = null,
    string? CustodiaDestino = null,   // onde o que ENTRA pousa (Transferencia: Custodia = origem)
    long? PessoaId = null,
    long? LancamentoId = null         // Lancamentos.Id gerado POR esta operação, quando houver
)
{
    /// <summary>
    /// Tipo is taken as given, with no check against the known kinds. Id starts at 0, CriadoEm is
    /// empty, and the permuta and destination fields stay null.
    /// </summary>
    public static CriptoOperacao Nova(
        long criptoAtivoId, string tipo, string data,
        decimal quantidade, decimal precoUnitario,
        decimal custos = 0m, string? exchange = null, long? origemId = null,
        string? custodia = null) =>
        new(0, criptoAtivoId, tipo, data, quantidade, precoUnitario,
            custos, exchange, origemId, "", custodia);

    /// <summary>
    /// Permuta: conceito juridicamente distinto de venda
    /// (Acórdão 9101-006.708/2024). Uma permuta é SEMPRE dupla —
    /// quem dá algo recebe outra — logo registro composto: linha
    /// AtivoId dá / AtivoRecebidoId recebe, valor de mercado do
    /// que se dá compondo o PM de quem recebe (despacho RF
    /// 193486/22).
    /// </summary>
    public static CriptoOperacao Permuta(
        long criptoAtivoId, string data,
        decimal quantidadeSaida, long ativoRecebidoId, decimal quantidadeRecebida,
        decimal valorMercado, string? exchange = null, string? custodia = null) =>
        new(0, criptoAtivoId, "permuta", data,
            quantidadeSaida, valorMercado / quantidadeSaida,
            0, exchange, null, "", custodia, ativoRecebidoId,
            quantidadeRecebida, valorMercado);

    /// <summary>
    /// Transferência registra movimento físico entre custódias —
    /// Custodia = origem, CustodiaDestino = destino, PreçoUnitário = 0,
    /// Custos = 0. É o ÚNICO tipo com origem e destino diferentes numa só
    /// operação. Custodia é exigência positiva: transferência sem origem
    /// é contradição de registro.
    /// </summary>
    public static CriptoOperacao Transferencia(
        long criptoAtivoId, string data, decimal quantidade,
        string custodiaOrigem, string custodiaDestino, string? exchange = null)
    {
        // Checked before the equality test, so a blank or whitespace-only origin is always
        // rejected here, even when the destination is equally blank.
        if (string.IsNullOrWhiteSpace(custodiaOrigem))
            throw new ArgumentException(
                "A transferência exige a custódia de ORIGEM: não se move o que não se sabe onde está.",
                nameof(custodiaOrigem));
        // Ordinal, case-sensitive comparison: "ByBit" and "bybit" count as different custodies,
        // and so do names differing only in spaces. A null destination passes, since the origin is
        // already known to be non-blank.
        if (custodiaOrigem == custodiaDestino)
            throw new ArgumentException(
                "Origem e destino iguais não são movimento.", nameof(custodiaDestino));
        // Positional order places custodiaOrigem in Custodia and custodiaDestino in
        // CustodiaDestino, with the three permuta fields null in between. Price and costs are
        // fixed at 0, so a transfer carries quantity only and never a value in Real.
        return new CriptoOperacao(0, criptoAtivoId, "transferencia", data,
            quantidade, 0, 0, exchange, null, "", custodiaOrigem,
            null, null, null, custodiaDestino);
    }
}
