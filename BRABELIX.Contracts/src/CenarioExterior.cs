using System.Collections.Generic;

namespace BRABELIX.Contracts;

/// <summary>
/// Entradas para cenário do M5 — tributação de aplicações financeiras no exterior.
/// </summary>
public sealed record CenarioExterior(
    M05Estrutura Estrutura,
    M05CustodiaConta CustodiaConta,
    M05Evento Evento,
    M05PaisTratado PaisTratado,
    M05ImpostoEstrangeiro ImpostoEstrangeiro,
    decimal GanhoMoedaOrigem,
    string Caso = "",
    IReadOnlyList<AplicacaoExterior>? Aplicacoes = null,
    decimal? PerdaAcumuladaAnterior = null);

/// <summary>
/// Aplicação no exterior: rendimento, cotação PTAX de venda, data do fato gerador e imposto pago fora.
/// </summary>
public sealed record AplicacaoExterior(
    decimal RendimentoMoedaOrigem,
    decimal CotacaoPtaxVenda,
    string DataFatoGerador,
    decimal ImpostoPagoExterior = 0m,
    bool Reembolsavel = false);
