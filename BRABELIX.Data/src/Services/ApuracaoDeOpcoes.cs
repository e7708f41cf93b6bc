/*
 * Rebuilds stock option results from scratch, one series at a time. For each series it first takes
 * out the quantity bought and sold on the same day in the same account as day trade. It then
 * replays the remaining quantity in date order against two average-premium positions: bought
 * (holder) and written (writer). These produce closing results, exercises that hand the premium to
 * the stock side, and expiry results. Withheld tax on sales is split between the day-trade and
 * common portions. OpcoesDoMes carries one month's totals, with Vazio as a shared empty value.
 */
using System.Globalization;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>Resultado de um mês de opções de ações.</summary>
public sealed record OpcoesDoMes(
    decimal ResultadoComum, decimal VolumeComum,
    decimal ResultadoDayTrade, decimal VolumeDayTrade,
    decimal IrrfComum, decimal IrrfDayTrade,
    IReadOnlyList<ResultadoDeOpcao> Linhas,
    IReadOnlyList<string> Avisos,
    IReadOnlyDictionary<long, ExercicioDeOpcao> ExerciciosPorOperacaoDaAcao)
{
    /// <summary>
    /// A single shared instance with zero totals and empty collections, for months that have no
    /// options.
    /// </summary>
    public static readonly OpcoesDoMes Vazio = new(0, 0, 0, 0, 0, 0,
        Array.Empty<ResultadoDeOpcao>(), Array.Empty<string>(), new Dictionary<long, ExercicioDeOpcao>());

    /// <summary>Há linhas de resultado ou IRRF de opções no mês para mostrar na apuração.</summary>
    public bool TemOpcoes => Linhas.Count > 0 || IrrfComum != 0 || IrrfDayTrade != 0;
}

/// <summary>
/// Apuração das opções de ações pelo custo médio da série.
/// </summary>
public static class ApuracaoDeOpcoes
{
    static string N(decimal v) => v.ToString("N2", Br);
    /// <summary>
    /// Turns an ISO date into day/month/year by slicing characters at fixed positions; strings
    /// shorter than ten characters come back unchanged.
    /// </summary>
    static string Dia(string iso) => iso.Length >= 10 ? $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}" : iso;

    /// <summary>Refaz a história das séries de opções do zero.</summary>
    public static HistoriaDeOpcoes Refazer(IReadOnlyList<OpcaoSerie> series, IReadOnlyList<OpcaoOperacao> ops)
    {
        var resultados = new List<ResultadoDeOpcao>();
        var irrf = new List<RetencaoDeOpcao>();
        var exercicios = new List<ExercicioDeOpcao>();
        var avisos = new List<string>();
        // ToDictionary throws if two series share an Id.
        var serieById = series.ToDictionary(s => s.Id);

        foreach (var grupo in ops.GroupBy(o => o.SerieId))
        {
            // Operations whose series is not in the list are skipped without any warning.
            if (!serieById.TryGetValue(grupo.Key, out var s)) continue;
            // Sorts by ordinal comparison of the date string, with Id breaking ties, so the order
            // is chronological only for ISO dates.
            var cronologico = grupo.OrderBy(o => o.Data, StringComparer.Ordinal).ThenBy(o => o.Id).ToList();

            // Day trade: compra e venda da mesma série, na mesma conta e no mesmo dia.
            var casandoPorDia = new Dictionary<(long? Conta, string Data), (decimal Compra, decimal Venda, decimal Casado)>();
            // Exercises never enter day-trade matching; the key is account plus date, so
            // operations with a null account are grouped together.
            foreach (var dia in cronologico.Where(o => o.Tipo != "exercicio").GroupBy(o => (o.ContaId, o.Data)))
            {
                var compras = dia.Where(o => o.Tipo == "compra").ToList();
                var vendas = dia.Where(o => o.Tipo == "venda").ToList();
                var qc = compras.Sum(o => o.Quantidade);
                var qv = vendas.Sum(o => o.Quantidade);
                // Example: buying 300 and selling 200 on the same day gives 200 matched; the other
                // 100 bought goes on as a common trade.
                var casado = Math.Min(qc, qv);
                if (casado <= 0) continue;

                casandoPorDia[dia.Key] = (qc, qv, casado);
                // Quantity-weighted average premiums; qc and qv are positive here because casado
                // is above zero.
                var pc = compras.Sum(o => o.Quantidade * o.Premio) / qc;
                var pv = vendas.Sum(o => o.Quantidade * o.Premio) / qv;
                // Each side's costs are prorated by its matched fraction: buy costs of 30 on 300
                // with 200 matched contribute 20.
                var ccCompra = compras.Sum(o => o.Custos) * (casado / qc) + vendas.Sum(o => o.Custos) * (casado / qv);
                var resultadoDt = casado * (pv - pc) - ccCompra;
                resultados.Add(new ResultadoDeOpcao(s.Id, s.Codigo, dia.Key.Data, "day trade", casado, resultadoDt, casado * pv, true,
                    $"«{s.Codigo}» ({s.Natureza}): {casado:0.####} compradas e vendidas no mesmo dia {Dia(dia.Key.Data)}, na mesma corretora — day trade, resultado {N(resultadoDt)}"));

                // The sales' withheld tax is prorated to the matched quantity in the same way and
                // recorded with the common amount set to zero.
                var irrfDt = vendas.Sum(o => o.Irrf) * (casado / qv);
                if (irrfDt != 0) irrf.Add(new RetencaoDeOpcao(dia.Key.Data, 0m, irrfDt));
            }

            // qL and cL are the bought quantity and its total cost; qS and rS are the written
            // quantity and the net premium received. Buys close the short side first and sales
            // close the long side first, so only one side stays open.
            decimal qL = 0, cL = 0, qS = 0, rS = 0; // titular e lançador
            // A missing or unparseable maturity leaves vencIso null, and no expiry is processed.
            DateOnly? venc = DateOnly.TryParseExact(s.Vencimento ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
            var vencIso = venc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var vencida = false;
            var avisoPosVenc = false;

            foreach (var o in cronologico)
            {
                // Expiry runs when the first operation dated after maturity appears, so operations
                // on the maturity day itself count before it. After the reset, later operations
                // open new positions.
                if (vencIso != null && !vencida && string.CompareOrdinal(o.Data, vencIso) > 0) EncerrarVencimento(resultados, ref qL, ref cL, ref qS, ref rS, s, vencIso, ref vencida);
                // The warning about operations after maturity is added at most once per series.
                if (vencida && !avisoPosVenc)
                {
                    avisoPosVenc = true;
                    avisos.Add($"«{s.Codigo}»: há operação em {Dia(o.Data)}, depois do vencimento da série ({Dia(vencIso!)}). Confira o vencimento ou a data da operação.");
                }

                // fator is the share not taken by day trade. Buying 300 with 200 matched gives 1 −
                // 200/300 = 1/3, so q is 100. An exercise gets the default tuple, so its fator is
                // 1.
                var ec = o.Tipo == "exercicio" ? default : casandoPorDia.GetValueOrDefault((o.ContaId, o.Data));
                var qdia = o.Tipo == "compra" ? ec.Compra : ec.Venda;
                var fator = qdia > 0 ? 1m - ec.Casado / qdia : 1m;
                var q = o.Quantidade * fator;
                var cc = o.Custos * fator;
                // Only the common fraction of a sale's withholding is recorded here; the day-trade
                // fraction was recorded earlier.
                if (o.Tipo == "venda" && o.Irrf * fator != 0) irrf.Add(new RetencaoDeOpcao(o.Data, o.Irrf * fator, 0m));

                // Purchases and sales fully absorbed by day trade stop here; exercises always go
                // on.
                if (q <= Tol && o.Tipo != "exercicio") continue;

                switch (o.Tipo)
                {
                    case "compra":
                    {
                        var emCurto = Math.Min(q, qS);
                        if (emCurto > Tol)
                        {
                            var medRecebido = rS / qS;
                            // Example: written 100 with rS of 500 (average 5), then buy 40 at a
                            // premium of 3 with costs of 4. The result is 40×5 − (120 + 4) = 76.
                            // Costs are split between the closing part and the opening part.
                            var kResultado = emCurto * medRecebido - (emCurto * o.Premio + cc * (emCurto / q));
                            rS -= medRecebido * emCurto; qS -= emCurto;
                            resultados.Add(new ResultadoDeOpcao(s.Id, s.Codigo, o.Data, "encerramento", emCurto, kResultado, 0m, false,
                                $"«{s.Codigo}» ({s.Natureza}): recompra de {emCurto:0.####} em {Dia(o.Data)} encerra o lançamento — recebido {N(medRecebido * emCurto)} pela média, pago {N(emCurto * o.Premio + cc * (emCurto / q))}: resultado {N(kResultado)}"));
                        }
                        var abreLongo = q - emCurto;
                        if (abreLongo > Tol)
                        {
                            qL += abreLongo;
                            // The cost of the new long position includes its share of the costs.
                            cL += abreLongo * o.Premio + cc * (abreLongo / q);
                        }
                        break;
                    }
                    case "venda":
                    {
                        var encerra = Math.Min(q, qL);
                        decimal resultado = 0;
                        if (encerra > Tol)
                        {
                            var medPago = cL / qL;
                            // Example: long 100 with cL of 300 (average 3), then sell 60 at 5 with
                            // costs of 6. The result is 300 − 6 − 180 = 114.
                            resultado = encerra * o.Premio - cc * (encerra / q) - medPago * encerra;
                            cL -= medPago * encerra; qL -= encerra;
                        }
                        var abreCurto = q - encerra;
                        // A written position builds up the net premium, after costs.
                        if (abreCurto > Tol) { qS += abreCurto; rS += abreCurto * o.Premio - cc * (abreCurto / q); }
                        // Every sale adds a line, even a pure opening with a result of zero. The
                        // volume covers the whole quantity q, both the closing and the opening
                        // part.
                        resultados.Add(new ResultadoDeOpcao(s.Id, s.Codigo, o.Data, encerra > Tol ? "encerramento" : "lançamento", q, resultado, q * o.Premio, false,
                            encerra > Tol
                                ? $"«{s.Codigo}» ({s.Natureza}): venda de {encerra:0.####} em {Dia(o.Data)} encerra a compra pela média dos prêmios — resultado {N(resultado)}"
                                : $"«{s.Codigo}» ({s.Natureza}): lançamento de {abreCurto:0.####} em {Dia(o.Data)} — o prêmio recebido vira resultado quando a posição se encerra ou vence"));
                        break;
                    }
                    case "exercicio":
                    {
                        string papel;
                        decimal coberto, diff;
                        // Uses the full exercised quantity, not q. A held position is used before
                        // a written one. diff is positive for the holder (premium paid) and
                        // negative for the writer (premium received).
                        if (qL > Tol) { papel = "titular"; coberto = Math.Min(o.Quantidade, qL); var medPago = cL / qL; diff = medPago * coberto; cL -= medPago * coberto; qL -= coberto; }
                        else if (qS > Tol) { papel = "lançador"; coberto = Math.Min(o.Quantidade, qS); var medRecebido = rS / qS; diff = -medRecebido * coberto; rS -= medRecebido * coberto; qS -= coberto; }
                        else { papel = ""; coberto = 0; diff = 0; }
                        // If the position is smaller than the exercised quantity, only the covered
                        // part moves premium and a warning is added.
                        if (coberto < o.Quantidade - Tol)
                            avisos.Add($"«{s.Codigo}»: o exercício de {o.Quantidade:0.####} em {Dia(o.Data)} encontrou só {coberto:0.####} na posição da série — o prêmio da diferença " +
                                       "ficou fora do custo da ação. Importe as notas anteriores da série.");
                        // Call exercida pelo titular é compra da ação e put exercida pelo titular é venda; o lançador tem o lado contrário.
                        var lado = s.EhCall == (papel == "titular") ? "compra" : "venda";
                        exercicios.Add(new ExercicioDeOpcao(o.Id, o.OperacaoAcaoId, s.Id, s.Codigo, o.Data, papel, coberto, diff,
                            papel.Length == 0
                                ? $"«{s.Codigo}»: exercício em {Dia(o.Data)} sem posição na série"
                                : $"«{s.Codigo}» ({s.Natureza}): exercício de {coberto:0.####} em {Dia(o.Data)}, como {papel} — o prêmio de {N(Math.Abs(diff))} " +
                                  (s.EhCall ? "soma-se ao" : "abate o") + $" preço de exercício na {lado} de {s.Objeto}, e o custo médio fica igual (IN RFB 1.585/2015, " +
                                  "art. 60, II e §1º)"));
                        break;
                    }
                }
            }

            // A position still open after the last operation is closed at the maturity date.
            if (vencIso != null && !vencida) EncerrarVencimento(resultados, ref qL, ref cL, ref qS, ref rS, s, vencIso, ref vencida);
            else if (vencIso == null && (qL > Tol || qS > Tol))
                avisos.Add($"«{s.Codigo}»: a série está sem a data de vencimento informada, e a posição aberta fica sem resultado de vencimento até você informar a data em Operações, aba Opções de ações" +
                           (s.VencimentoSugerido is { Length: 10 } sugerido ? " (a regra da B3 sugere " + Dia(sugerido) + "; confira na nota)." : "."));
        }

        return new HistoriaDeOpcoes(resultados, irrf, exercicios, avisos);
    }

    /// <summary>
    /// Quantities at or below this value count as zero, which absorbs rounding left by fractional
    /// factors.
    /// </summary>
    const decimal Tol = 0.000001m;
    static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Fecha a posição da série no vencimento: a posição comprada vira perda e a lançada vira ganho na data do vencimento.</summary>
    static void EncerrarVencimento(List<ResultadoDeOpcao> resultados, ref decimal qL, ref decimal cL, ref decimal qS, ref decimal rS, OpcaoSerie s, string vencIso, ref bool vencida)
    {
        // Set first so the caller never runs expiry again for this series.
        vencida = true;
        // An unexercised long expires as a loss equal to its whole cost; a written position
        // expires as a gain equal to the premium received.
        if (qL > Tol)
            resultados.Add(new ResultadoDeOpcao(s.Id, s.Codigo, vencIso, "vencimento", qL, -cL, 0m, false,
                $"«{s.Codigo}» ({s.Natureza}): {qL:0.####} compradas chegaram ao vencimento de {Dia(vencIso)} sem exercício — o prêmio pago de {N(cL)} " +
                "é perda na data do vencimento (IN RFB 1.585/2015, art. 60 §3º). Se a opção foi exercida ou vendida antes, importe a nota que mostra isso."));
        if (qS > Tol)
            resultados.Add(new ResultadoDeOpcao(s.Id, s.Codigo, vencIso, "vencimento", qS, rS, 0m, false,
                $"«{s.Codigo}» ({s.Natureza}): {qS:0.####} lançadas chegaram ao vencimento de {Dia(vencIso)} sem exercício — o prêmio recebido de {N(rS)} " +
                "é ganho na data do vencimento (IN RFB 1.585/2015, art. 60 §3º). Se a opção foi exercida ou recomprada antes, importe a nota que mostra isso."));
        // Both positions are zeroed, so nothing is counted twice.
        qL = cL = qS = rS = 0;
    }
}
