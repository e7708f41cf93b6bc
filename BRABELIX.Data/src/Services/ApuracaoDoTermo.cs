using System.Globalization;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>
/// A apuração em torno do termo, a partir dos termos do perfil: a função não
/// toca no banco, recebe os registros e devolve os efeitos.
/// </summary>
public static class ApuracaoDoTermo
{
    private static readonly CultureInfo Br = new("pt-BR");

    private static string N(decimal v) => v.ToString("N2", Br);
    /// <summary>
    /// Quantities show up to four decimals and drop trailing zeros. Amounts always show two
    /// decimals.
    /// </summary>
    private static string Q(decimal v) => v.ToString("#,##0.####", Br);

    // A data do fato no texto da memória e dos alertas: ISO, dia/mês/ano.
    private static string Dia(string iso) =>
        iso.Length >= 10 ? $"{iso.Substring(8, 2)}/{iso.Substring(5, 2)}/{iso.Substring(0, 4)}" : iso;

    /// <summary>
    /// Os efeitos dos termos na apuração: os resultados, as retenções de IRRF,
    /// as notas, as operações ligadas e os alertas.
    /// </summary>
    public static HistoriaDoTermo Refazer(
        IReadOnlyList<TermoContrato> termos,
        IReadOnlyDictionary<long, string> tickers,
        Func<TermoContrato, decimal?> precoMedioAntesDaEntrega)
    {
        var resultados = new List<ResultadoDeTermo>();
        var retencoes = new List<RetencaoDeTermo>();
        var notas = new List<string>();
        var plugadas = new HashSet<long>();
        var alertas = new List<string>();

        // Liquidation dates are ISO strings, so an ordinal sort is chronological. The Id tie-break
        // keeps contracts settled on the same day in a stable order.
        foreach (var t in termos.OrderBy(x => x.DataLiquidacao, StringComparer.Ordinal).ThenBy(x => x.Id))
        {
            // An asset with no ticker still gets a label, such as "#42".
            var ticker = tickers.TryGetValue(t.AtivoId, out var tx) ? tx : $"#{t.AtivoId}";
            var q = t.Quantidade;
            var pt = t.PrecoTermo;
            var rot = $"«{ticker}»: o termo de {Q(q)} a {N(pt)}, contratado em {Dia(t.DataContratacao)} "
                    + $"e liquidado em {Dia(t.DataLiquidacao)}";

            // A conjugated contract is skipped before the IRRF step, so its withheld tax is never
            // collected.
            if (t.Conjugada)
            {
                alertas.Add(rot + ", é operação conjugada de financiamento: é renda fixa "
                    + "(IN RFB 1.585/2015, art. 47, I) e fica fora desta apuração, do DARF e da compensação. "
                    + "Se a compra à vista ligada a ele está em Operações, ela também é parte da operação conjugada.");
                continue;
            }

            // Only a positive IRRF is recorded; zero adds no entry.
            if (t.Irrf > 0m)
                retencoes.Add(new RetencaoDeTermo(t.DataLiquidacao, t.ContaId, t.Irrf));

            // Any other Lado value produces no result, note or alert.
            switch (t.Lado)
            {
                case "comprador":
                    // Com o preço à vista, as ações foram vendidas na liquidação e o
                    // resultado nasce aqui. Sem ele, as ações entraram na posição pela
                    // compra que a liquidação gerou.
                    if (t.PrecoVista is decimal pv)
                    {
                        // For example, 100 shares bought forward at 10, sold spot at 12, with
                        // costs of 5, give 1200 − 1000 − 5 = 195. The reported sale value is 1200.
                        var res = q * pv - q * pt - t.Custos;
                        resultados.Add(new ResultadoDeTermo(
                            t.Id, t.AtivoId, ticker, t.ContaId, t.DataLiquidacao, t.Lado, q,
                            res, q * pv, 0m,
                            $"{rot}, foi vendido à vista na liquidação a {N(pv)}: resultado {N(res)} "
                          + "(o preço à vista menos o preço a termo e os custos; IN RFB 1.585/2015, art. 62, I). "
                          + "Sem a isenção dos R$ 20 mil (art. 59, § 2º, IV), e o valor da venda fica fora do limite "
                          + "das outras vendas de ações do mês"));
                    }
                    else if (t.OperacaoId is null)
                    {
                        alertas.Add(rot + ": a compra que a liquidação gerou foi apagada em Operações, e as ações dele "
                            + "não estão na posição. Apague o termo e registre de novo.");
                    }
                    else
                    {
                        // The amount shown is the position cost: 100 × 10 + 5 = 1005.
                        notas.Add(rot + ": as ações entraram na posição na data da liquidação pelo preço a termo mais os custos ("
                            + N(q * pt + t.Custos) + "; IN RFB 1.585/2015, art. 62, § 1º). "
                            + "Não há resultado na liquidação: ele nasce na venda das ações.");
                    }
                    break;

                case "vendedor_descoberto":
                    // A compra à vista liquida a venda; o resultado é o preço a
                    // termo menos a compra, com os custos.
                    if (t.PrecoVista is decimal pvd)
                    {
                        // For example, 100 shares sold forward at 10, bought spot at 8, with costs
                        // of 5, give 1000 − 800 − 5 = 195. The reported sale value is the forward
                        // amount.
                        var res = q * pt - q * pvd - t.Custos;
                        resultados.Add(new ResultadoDeTermo(
                            t.Id, t.AtivoId, ticker, t.ContaId, t.DataLiquidacao, t.Lado, q,
                            res, q * pt, 0m,
                            $"{rot}, foi vendido sem as ações e liquidado com a compra à vista a {N(pvd)}: "
                          + $"resultado {N(res)} (o preço a termo menos a compra e os custos; "
                          + "IN RFB 1.585/2015, art. 62, II). Sem a isenção dos R$ 20 mil (art. 59, § 2º, IV)"));
                    }
                    else
                    {
                        alertas.Add(rot + ", foi vendido sem as ações, mas falta o preço da compra à vista "
                            + "que o liquidou. Apague o termo e registre de novo com esse preço (IN RFB 1.585/2015, art. 62, II).");
                    }
                    break;

                // This guarded case must stay above the plain "vendedor_coberto" case, which
                // catches only contracts with no OperacaoId. The linked sale id is kept even when
                // no average cost is found.
                case "vendedor_coberto" when t.OperacaoId is long opId:
                    // As ações entregues saem pela venda que a liquidação gerou; o
                    // resultado usa o custo médio antes da entrega.
                    plugadas.Add(opId);
                    if (precoMedioAntesDaEntrega(t) is decimal pm)
                    {
                        // For example, 100 shares at a forward price of 10, costs of 5 and an
                        // average cost of 8 give 1000 − 5 − 800 = 195.
                        var res = q * pt - t.Custos - q * pm;
                        resultados.Add(new ResultadoDeTermo(
                            t.Id, t.AtivoId, ticker, t.ContaId, t.DataLiquidacao, t.Lado, q,
                            res, q * pt, 0m,
                            $"{rot}, entregou ações que já estavam na posição, de custo médio {N(pm)}: "
                          + $"resultado {N(res)} (o preço a termo menos o custo médio e os custos; IN RFB 1.585/2015, art. 62, III). "
                          + "Sem a isenção dos R$ 20 mil (art. 59, § 2º, IV)"));
                    }
                    else
                    {
                        alertas.Add(rot + ": não há posição da ação na data da liquidação para dar o custo médio "
                            + "das ações entregues. Confira as compras ou registre o termo como vendedor sem as ações.");
                    }
                    break;

                case "vendedor_coberto":
                    alertas.Add(rot + ": a venda que a liquidação gerou foi apagada em Operações, e as ações entregues "
                        + "voltaram para a posição. Apague o termo e registre de novo.");
                    break;
            }
        }

        // A set, so an operation id appears once however many contracts name it.
        return new HistoriaDoTermo(resultados, retencoes, notas, plugadas, alertas);
    }

    /// <summary>
    /// A compra que a liquidação do termo grava em Operações, ao preço a termo
    /// e com os custos.
    /// </summary>
    public static Operacao CompraDaLiquidacao(TermoContrato t) =>
        Operacao.Nova(t.AtivoId, "compra", t.DataLiquidacao, t.Quantidade, t.PrecoTermo, t.Custos, t.ContaId)
            with { NaoDayTrade = true };

    // A venda que a liquidação do termo grava em Operações, ao preço a termo e
    // sem custos.
    public static Operacao VendaDaLiquidacao(TermoContrato t) =>
        Operacao.Nova(t.AtivoId, "venda", t.DataLiquidacao, t.Quantidade, t.PrecoTermo, 0m, t.ContaId)
            with { NaoDayTrade = true };
}
