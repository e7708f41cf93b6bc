using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;

namespace BRABELIX.Data.Services;

/// <summary>
/// O rendimento com aluguel de ações (Tributação de Renda Variável no Brasil, capítulo 9, p. 58).
///
/// Os dois lados. O doador recebe: é o informe da B3 (o repositório), imposto exclusivo na
/// fonte, R$ 0 a pagar (IN RFB 1.585/2015, art. 73). O tomador tem custo: aluguel e taxa
/// (art. 72, § 2º) entram no custo pelo método médio, e o que vende a descoberto
/// e recompra no mesmo dia é day trade (arts. 65 e 76), 20%.
///
/// O método médio aqui anda em ordem de data, e nunca de
/// lançamento: se o aluguel se registra depois da venda do mesmo dia, a ordem pela data do
/// lançamento inverte o que aconteceu e infla o ganho tributável. A data é o fato.
///
/// Sem vírgula flutuante no que se soma. Arredondamento na borda.
/// </summary>
public static class ApuracaoDoAluguel
{
    /// <summary>
    /// Quantities at or below this count as zero. It absorbs residue from the proportional
    /// day-trade splits.
    /// </summary>
    private const decimal Tol = 0.000001m;
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Two decimals with pt-BR separators, so 1234.5 becomes "1.234,50".
    /// </summary>
    private static string N(decimal v) => v.ToString("N2", Br);
    /// <summary>
    /// Up to four decimals with no trailing zeros, so 100 prints as "100".
    /// </summary>
    private static string Q(decimal v) => v.ToString("#,##0.####", Br);

    /// <summary>
    /// Turns yyyy-MM-dd into dd/MM/yyyy. Shorter strings are returned unchanged.
    /// </summary>
    private static string Dia(string iso) => iso.Length < 10
        ? iso
        : $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}";

    /// <summary>
    /// As operações de aluguel do tomador, em ordem de data, compra e venda no mesmo dia
    /// dobradas em day trade. <paramref name="ops"/> traz as operações do aluguel.
    /// </summary>
    public static HistoriaDoAluguel Tomador(
        IReadOnlyList<AluguelContrato> contratos,
        IReadOnlyList<OperacaoDoAluguel> ops,
        IReadOnlyDictionary<long, string> tickers,
        string? hojeIso = null)
    {
        var resultados = new List<ResultadoDoTomador>();
        var retencoes = new List<RetencaoDoTomador>();
        var vendas = new List<VendaDescoberta>();
        var descobertos = new List<DescobertoEmAberto>();
        var avisos = new List<string>();
        var ids = new HashSet<long>();
        // Throws if two contracts share an Id.
        var porId = contratos.ToDictionary(c => c.Id);

        foreach (var grupo in ops.GroupBy(o => o.AluguelId).OrderBy(g => g.Key))
        {
            // Operations on a missing contract or a lender contract are dropped, and their ids
            // never reach the set.
            if (!porId.TryGetValue(grupo.Key, out var c) || c.Lado != "tomador") continue;
            string ticker = tickers.TryGetValue(c.AtivoId, out var t) ? t : $"#{c.AtivoId}";

            // A ordem da IN RFB 1.585/2015, art. 56, a data, na ordem em que aconteceram.
            var seg = grupo.Select(x => x.Operacao)
                           .OrderBy(o => o.Data, StringComparer.Ordinal)
                           .ThenBy(o => o.Id)
                           .ToList();
            // Day-trade operations are included too, so the set covers every operation of a
            // borrower contract.
            foreach (var o in seg) ids.Add(o.Id);

            // As compras e as vendas do mesmo dia. Acima do que casa, o
            // resto do dia é outra operação, de outra natureza.
            var doDia = new Dictionary<string, (decimal comprado, decimal vendido, decimal emDt)>();
            // Days are grouped by the exact Data string. Operations flagged NaoDayTrade never
            // pair.
            foreach (var dia in seg.Where(o => !o.NaoDayTrade).GroupBy(o => o.Data))
            {
                var compras = dia.Where(o => o.Tipo == "compra").ToList();
                var vendasDia = dia.Where(o => o.Tipo == "venda").ToList();
                decimal comprado = compras.Sum(o => o.Quantidade);
                decimal vendido = vendasDia.Sum(o => o.Quantidade);
                // Buying 100 and selling 150 on one day makes 100 day trade. The other 50 stay a
                // short sale.
                decimal emDt = Math.Min(comprado, vendido);
                if (emDt <= 0) continue; // só venda ou só compra: compra comum
                doDia[dia.Key] = (comprado, vendido, emDt);

                // emDt > 0 guarantees comprado and vendido are positive, so neither division
                // fails.
                decimal pc = compras.Sum(o => o.Quantidade * o.PrecoUnitario) / comprado;
                decimal pv = vendasDia.Sum(o => o.Quantidade * o.PrecoUnitario) / vendido;
                // Each side's costs are prorated to the paired quantity. With 150 sold, R$ 15 in
                // sale costs and 100 paired, R$ 10 goes to day trade.
                decimal custos = compras.Sum(o => o.Custos) * emDt / comprado
                               + vendasDia.Sum(o => o.Custos) * emDt / vendido
                               + CustoDoContrato(emDt);
                decimal ganho = (pv - pc) * emDt - custos;
                resultados.Add(new ResultadoDoTomador(
                    c.Id, c.AtivoId, ticker, c.ContaId, dia.Key, "day trade", emDt, ganho, emDt * pv, true,
                    $"«{ticker}»: {Q(emDt)} ações tomadas em aluguel, vendidas e recompradas no mesmo dia " +
                    $"{Dia(dia.Key)}, na mesma corretora: day trade, resultado {N(ganho)} " +
                    "(20%; IN RFB 1.585/2015, arts. 65 e 76)"));

                // O IRRF do aluguel do que saiu em day trade: a retenção do dia, na proporção
                // (IN RFB 1.585/2015, art. 65, § 7º). O resto fica no
                // passivo da operação comum.
                decimal dayTradeIrrf = vendasDia.Sum(o => o.Irrf) * emDt / vendido;
                // The day-trade share goes in the day-trade column. The rest stays with the sale
                // below.
                if (dayTradeIrrf != 0)
                    retencoes.Add(new RetencaoDoTomador(dia.Key, c.ContaId, 0m, dayTradeIrrf));
            }

            // Os pedaços do aluguel que viraram day trade saem da corrida do método médio: a
            // parte da venda e da compra na proporção. O resto segue, o médio se preserva.
            decimal Livre(decimal v, Operacao op)
            {
                // Returns the share outside day trade. Selling 150 with 100 paired leaves 150 × 50
                // / 150 = 50.
                if (op.NaoDayTrade || !doDia.TryGetValue(op.Data, out var d)) return v;
                decimal lado = op.Tipo == "compra" ? d.comprado : d.vendido;
                return lado > 0 ? v * (lado - d.emDt) / lado : v;
            }

            decimal emAberto = 0m, acumulado = 0m;
            foreach (var o in seg)
            {
                decimal qtde = Livre(o.Quantidade, o);
                decimal custos = Livre(o.Custos, o);
                if (o.Tipo == "venda")
                {
                    // A venda abre a descoberto: entra como está (IN RFB 1.585/2015, art. 60).
                    vendas.Add(new VendaDescoberta(c.Id, o.Id, o.Data, o.Quantidade, o.Quantidade * o.PrecoUnitario));
                    if (Livre(o.Irrf, o) != 0)
                        retencoes.Add(new RetencaoDoTomador(o.Data, c.ContaId, Livre(o.Irrf, o), 0m));
                    // A sale fully consumed by day trade opens nothing.
                    if (qtde > Tol)
                    {
                        emAberto += qtde;
                        // acumulado holds net proceeds of the open short, so acumulado / emAberto
                        // is the average net sale price.
                        acumulado += qtde * o.PrecoUnitario - custos;
                    }
                    continue;
                }

                // A buyback fully consumed by day trade is skipped.
                if (qtde <= Tol) continue; // o pedaço todo era day trade

                // A buyback larger than the open short only covers what is open. The excess only
                // raises a warning.
                decimal coberta = Math.Min(qtde, emAberto);
                if (qtde - coberta > Tol)
                    avisos.Add($"«{ticker}»: a recompra de {Dia(o.Data)} passa da venda a descoberto em aberto em " +
                               $"{Q(qtde - coberta)} ações. O que passa não é recompra do aluguel: registre " +
                               "como compra comum em Operações.");
                if (coberta <= Tol) continue;

                // Selling 100 at 10 with R$ 5 costs gives 995 / 100 = 9.95. Buying back 40 at 9
                // with R$ 2 costs gives 398 − 362 = 36, less the contract share.
                var gStar = acumulado / emAberto;
                decimal custosCoberta = custos * coberta / qtde;
                decimal ganho = coberta * gStar - (coberta * o.PrecoUnitario + custosCoberta) - CustoDoContrato(coberta);
                // Removing at the average keeps the average of the remainder unchanged.
                acumulado -= gStar * coberta;
                emAberto -= coberta;
                // Clears residue below Tol so it cannot skew a later average.
                if (emAberto <= Tol) { emAberto = 0m; acumulado = 0m; } // as ações acabaram: o resto é outra conta
                resultados.Add(new ResultadoDoTomador(
                    c.Id, c.AtivoId, ticker, c.ContaId, o.Data, "recompra", coberta, ganho, coberta * gStar, false,
                    $"«{ticker}»: a recompra de {Q(coberta)} ações em {Dia(o.Data)} encerra a venda a descoberto " +
                    $"do aluguel: resultado {N(ganho)} (o valor da venda menos o custo da recompra, com as " +
                    "corretagens, os emolumentos e a taxa do aluguel; IN RFB 1.585/2015, art. 76, e art. 56, § 3º). " +
                    "Sem a isenção dos R$ 20 mil. A taxa do aluguel (" + N(c.Taxa) +
                    ") entra no custo na proporção das ações recompradas"));
            }

            if (emAberto > Tol)
            {
                descobertos.Add(new DescobertoEmAberto(c.Id, c.AtivoId, ticker, c.ContaId, emAberto, acumulado / emAberto, c.DataFim));
                // The ordinal comparison works as a date comparison only while both strings are
                // yyyy-MM-dd. It warns only once the return date has passed.
                if (c.DataFim is { } fim && hojeIso is not null && string.CompareOrdinal(hojeIso, fim) > 0)
                    avisos.Add($"«{ticker}»: a devolução do aluguel era em {Dia(fim)}, e {Q(emAberto)} ações vendidas " +
                               "a descoberto seguem sem recompra. Registre a recompra: o resultado nasce nela " +
                               "(IN RFB 1.585/2015, art. 76).");
            }

            // Os custos e a taxa do contrato, na proporção das ações
            // (IN RFB 1.585/2015, art. 72, § 2º).
            decimal CustoDoContrato(decimal qtde)
                => c.Quantidade > 0 ? (c.Custos + c.Taxa) * qtde / c.Quantidade : 0;
        }

        return new HistoriaDoAluguel(resultados, retencoes, vendas, descobertos, ids, avisos);
    }

    /// <summary>O tomador do aluguel de um mês: day trade à parte, retenções em comum e day trade.</summary>
    public static TomadorDoMes DoMes(HistoriaDoAluguel h, int ano, int mes)
    {
        // An empty history returns the shared empty instance.
        if (h.Resultados.Count == 0 && h.Retencoes.Count == 0 && h.Vendas.Count == 0)
            return TomadorDoMes.Vazio;

        // Padding makes month 3 read "-03", matching the ISO dates it prefixes.
        string prefixo = $"{ano:D4}-{mes:D2}";
        var doMes = h.Resultados.Where(r => r.Data.StartsWith(prefixo, StringComparison.Ordinal)).ToList();
        var comum = doMes.Where(r => !r.DayTrade).ToList();
        var dayTrade = doMes.Where(r => r.DayTrade).ToList();
        var retDoMes = h.Retencoes.Where(r => r.Data.StartsWith(prefixo, StringComparison.Ordinal)).ToList();

        // Ids and warnings pass through unfiltered and cover every month.
        return new TomadorDoMes(
            comum.Sum(r => r.Resultado), comum.Sum(r => r.Volume),
            dayTrade.Sum(r => r.Resultado), dayTrade.Sum(r => r.Volume),
            retDoMes.Sum(r => r.Comum), retDoMes.Sum(r => r.DayTrade),
            h.Vendas.Where(v => v.Data.StartsWith(prefixo, StringComparison.Ordinal)).Sum(v => v.Valor),
            doMes, h.IdsDoTomador, h.Avisos,
            doMes.Select(l => l.Frase + ".").ToList());
    }

    /// <summary>
    /// O doador do ano: a exclusiva da declaração (IN RFB 1.585/2015, art. 73), e o débito
    /// na fonte retido em nome do contrato.
    /// </summary>
    public static DoadorDoAno Doador(
        IReadOnlyList<AluguelContrato> contratos,
        IReadOnlyDictionary<long, string> tickers,
        int ano)
    {
        string prefixo = $"{ano:D4}-";
        var linhas = new List<RemuneracaoDoDoador>();
        var avisos = new List<string>();

        // A contract belongs to the year of its end date, or of its start date while open.
        foreach (var c in contratos
                     .Where(c => c.Lado == "doador" && (c.DataFim ?? c.DataInicio).StartsWith(prefixo, StringComparison.Ordinal))
                     .OrderBy(c => c.DataInicio, StringComparer.Ordinal).ThenBy(c => c.Id))
        {
            string ticker = tickers.TryGetValue(c.AtivoId, out var t) ? t : $"#{c.AtivoId}";
            string periodo = c.DataFim is { } fim ? $"de {Dia(c.DataInicio)} a {Dia(fim)}" : $"desde {Dia(c.DataInicio)}";
            linhas.Add(new RemuneracaoDoDoador(
                c.Id, c.AtivoId, ticker, c.ContaId, c.DataInicio, c.DataFim, c.Quantidade,
                c.RemuneracaoBruta, c.IrFonte, c.Liquido,
                $"«{ticker}»: {Q(c.Quantidade)} ações emprestadas {periodo}: remuneração de {N(c.RemuneracaoBruta)}, " +
                $"IR retido pela B3 de {N(c.IrFonte)}, líquido de {N(c.Liquido)}. Vai à declaração em " +
                $"{DoadorDoAno.LinhaDaDeclaracao}, pelo informe; fica fora da apuração mensal (IN RFB 1.585/2015, art. 73)."));
            // Warns when the fee is positive with nothing withheld. A zero fee raises nothing.
            if (c.RemuneracaoBruta > 0 && c.IrFonte == 0)
                avisos.Add($"«{ticker}»: a remuneração do aluguel {periodo} está sem IR retido. A B3 retém o imposto " +
                           "(IN RFB 1.585/2015, art. 73, § 3º): confira o informe.");
        }

        return new DoadorDoAno(ano, linhas, linhas.Sum(l => l.Bruta), linhas.Sum(l => l.IrFonte), linhas.Sum(l => l.Liquido), avisos);
    }
}
