namespace BRABELIX.Data.Services;

/// <summary>O que um mês de operações de futuros dá de imposto, e por quê.</summary>
/// <remarks>
/// O registro diz pouco: a quantidade, o preço, os custos e o IRRF de cada operação.
/// Os reais por ponto vêm do próprio contrato (o multiplicador). O cálculo é puro:
/// recebe contratos e operações e responde números e o raciocínio. Não conhece o .db.
///
/// O motor é o do preço médio, com estas diferenças: a apuração é por CONTRATO e por
/// conta; o IRRF retido na fonte não entra no preço médio, só é registrado por
/// operação; o day trade do futuro é 20%, sem adicional. Uma posição aberta numa conta
/// não é encerrada por operação em outra conta.
/// </remarks>
public static class ApuracaoDeFuturos
{
    // O preço, o ponto e o multiplicador, com até 4 casas.
    static string P(decimal v) => v.ToString("#,##0.####", Br);

    // O valor do resultado e o do mercado, em reais, como o banco e a nota falam
    // (2 casas). Os 4 dígitos de P ficam para o preço, o ponto e o multiplicador.
    static string N(decimal v)     => v.ToString("N2", Br);
    static string Q(decimal v)     => v.ToString("0.####", Br);
    static string Contratos(decimal q) => q == 1m ? "1 contrato" : Q(q) + " contratos";
    // A data pelo jeito de ela estar no banco (AAAA-MM-DD) e pelo de o usuário ler.
    static string Dia(string iso)
        => iso.Length < 10 ? iso : $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}";

    /// <summary>
    /// This tolerance absorbs quantities left fractional by the day-trade proration.
    /// </summary>
    const decimal Tol = 0.000001m;
    static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Refaz a história de todas as operações de futuros, por contrato e por conta.
    ///
    /// Cada operação entra na corrente pela data; o que ela fecha sai como resultado,
    /// o que sobra fica aberto.
    ///
    /// Day trade: a compra e a venda do mesmo contrato no mesmo dia liquidam entre si
    /// ao resultado do dia; só o que sobra do dia segue para o motor. O IRRF na fonte
    /// é rateado da mesma forma e vai para as retenções.
    /// </summary>
    public static HistoriaDeFuturos Refazer(
        IReadOnlyList<Domain.FuturoContrato> contratos,
        IReadOnlyList<Domain.FuturoOperacao> ops,
        string? hojeIso = null)
    {
        var resultados = new List<ResultadoDeFuturo>();
        var retencoes = new List<RetencaoDeFuturo>();
        var posicoes = new List<PosicaoDeFuturo>();
        var avisos = new List<string>();
        // ToDictionary throws if two contracts share an Id.
        var contrato = contratos.ToDictionary(c => c.Id);

        // Por contrato e, dentro, por conta: cada conta tem a sua posição, e um
        // encerramento numa conta não fecha a posição da outra.
        foreach (var g in ops.GroupBy(o => (o.ContratoId, o.ContaId)).OrderBy(g => g.Key.ContratoId).ThenBy(g => g.Key.ContaId ?? 0))
        {
            // Operations whose contract is not in the list are skipped without a warning.
            if (!contrato.TryGetValue(g.Key.ContratoId, out var ct)) continue;
            var mult = ct.Multiplicador;
            // The whole contract-and-account group is skipped, and this warning repeats for each
            // account of the contract.
            if (mult <= 0m)
            {
                avisos.Add($"«{ct.Codigo}»: o contrato está sem multiplicador. Informe quantos reais vale cada ponto (está na especificação do contrato e na nota).");
                continue;
            }

            // Ordinal order on ISO dates (YYYY-MM-DD) is chronological order, and Id breaks ties
            // so that operations on the same day always replay in the same order.
            var dia = g.OrderBy(o => o.Data, StringComparer.Ordinal).ThenBy(o => o.Id).ToList();
            // O day trade é o mesmo dia: a quantidade de compra e venda casada
            // liquida entre si, ao resultado do dia, e o motor só vê a sobra.
            var dte = new Dictionary<string, (decimal C, decimal V, decimal Qt)>();
            // Avisa uma vez só da operação datada depois do vencimento do contrato.
            bool posVencimento = false;
            // Operations marked NaoDayTrade never pair up, so the day's totals count only the
            // other operations.
            foreach (var dt in dia.Where(o => !o.NaoDayTrade).GroupBy(o => o.Data))
            {
                var compras = dt.Where(o => o.Tipo == "compra").ToList();
                var vendas = dt.Where(o => o.Tipo == "venda").ToList();
                var qc = compras.Sum(o => o.Quantidade); var qv = vendas.Sum(o => o.Quantidade);
                var ndt = Math.Min(qc, qv);
                if (ndt <= 0m) continue;
                dte[dt.Key] = (qc, qv, ndt);

                // Division by qc and qv is safe here because ndt > 0 means both sides exist. For
                // example, buying 3 at 100 and selling 2 at 110 gives ndt 2 and a gross result of
                // 10 × 2 × mult. The day-trade share of costs is two thirds of the buy costs plus
                // all of the sell costs.
                var pmc = compras.Sum(o => o.Quantidade * o.Preco) / qc;
                var pmv = vendas.Sum(o => o.Quantidade * o.Preco) / qv;
                var cust = compras.Sum(o => o.Custos) * ndt / qc + vendas.Sum(o => o.Custos) * ndt / qv;
                var res = (pmv - pmc) * ndt * mult - cust;

                resultados.Add(new ResultadoDeFuturo(ct.Id, ct.Codigo, g.Key.ContaId, dt.Key, "day trade",
                    ndt, res, ndt * pmv * mult, true, ct.Linha,
                    $"«{ct.Codigo}»: {Contratos(ndt)} {(ndt == 1m ? "comprado e vendido" : "comprados e vendidos")} no mesmo dia {Dia(dt.Key)}, na mesma corretora: day trade, resultado {N(res)} " +
                    "(20%; IN RFB 1.585/2015, art. 65)"));

                // O IRRF na fonte na parcela do day trade, no mesmo rateio.
                var irrfDt = compras.Sum(o => o.Irrf) * ndt / qc + vendas.Sum(o => o.Irrf) * ndt / qv;
                if (irrfDt != 0m)
                    retencoes.Add(new RetencaoDeFuturo(dt.Key, g.Key.ContaId, 0m, irrfDt));
            }

            // O motor: a posição líquida, o preço médio dela e os custos que ela carrega.
            decimal pos = 0, pm = 0, custos = 0;
            foreach (var op in dia)
            {
                if (ct.Vencimento is { } vcto && !posVencimento && string.CompareOrdinal(op.Data, vcto) > 0)
                {
                    posVencimento = true;
                    avisos.Add($"«{ct.Codigo}»: há operação em {Dia(op.Data)}, depois do vencimento do contrato ({Dia(vcto)}). Confira o código do contrato " +
                               "(a letra do mês e o ano) ou a data da operação.");
                }
                // With NaoDayTrade, or on a day with no day trade, lados is all zeros, so Livre
                // returns the value unchanged.
                var lados = op.NaoDayTrade ? default : dte.GetValueOrDefault(op.Data);
                var lado = op.Tipo == "compra" ? lados.C : lados.V;
                // A parte da operação que não foi fechada no próprio dia pelo day trade.
                decimal Livre(decimal v) => lado > 0m ? v * (lado - lados.Qt) / lado : v;
                var opQt = Livre(op.Quantidade);
                var opCust = Livre(op.Custos);
                // O IRRF na fonte do que sobrou do dia.
                var opIrrf = Livre(op.Irrf);
                // The withholding is recorded before the skip below, so it stays booked even for
                // an operation fully closed by the day trade.
                if (opIrrf != 0m)
                    retencoes.Add(new RetencaoDeFuturo(op.Data, g.Key.ContaId, opIrrf, 0m));
                // An operation fully absorbed by the day trade changes neither the position nor
                // its costs.
                if (opQt <= Tol) continue;

                decimal dir = op.Tipo == "compra" ? 1m : -1m;   // 1 = comprada, -1 = vendida
                decimal fecha = 0m;
                // Opposite signs mean the operation runs against the open position.
                if (pos * dir < 0m)
                {
                    // A operação vai contra a posição aberta: fecha o que puder.
                    var aberto = Math.Abs(pos);
                    fecha = Math.Min(opQt, aberto);
                    bool venda = pos > 0m; // a op. fecha uma posição comprada (venda)
                    var resultado = (venda ? op.Preco - pm : pm - op.Preco) * fecha * mult;
                    // Os custos da posição na parte fechada, mais os desta operação.
                    var custosDaPosicao = custos * fecha / aberto;
                    var custosFechados = opCust * fecha / opQt;
                    var liq = resultado - custosDaPosicao - custosFechados;

                    // pm is kept here because the reset below may zero it before the sentence is
                    // built.
                    var saldoPreco = pm;
                    custos -= custosDaPosicao;
                    pos += dir * fecha;
                    // The prorated divisions can leave tiny residues, and snapping them to zero
                    // lets the next opening start from a fresh average price.
                    if (Math.Abs(pos) <= Tol) { pos = 0m; pm = 0m; custos = 0m; }

                    var mostraSaldo = pos != 0 ? ", e " + Q(Math.Abs(pos)) + " seguem abertos" : "";
                    resultados.Add(new ResultadoDeFuturo(ct.Id, ct.Codigo, g.Key.ContaId, op.Data, "encerramento",
                        fecha, liq, fecha * op.Preco * mult, false, ct.Linha,
                        $"«{ct.Codigo}»: {(venda ? "venda" : "recompra")} de {Contratos(fecha)} em {Dia(op.Data)} encerra a posição {(venda ? "comprada" : "vendida")} " +
                        $"de preço médio {P(saldoPreco)} a {P(op.Preco)}{mostraSaldo}: resultado {N(liq)} (a soma dos ajustes, menos os custos; IN RFB 1.585/2015, art. 61)"));
                }

                // A sobra da operação abre ou aumenta a posição, no preço médio
                // ponderado, levando a sua parte dos custos.
                var sobra = opQt - fecha;
                // If the operation exceeds the open position, the excess reverses it. With +2 open
                // and a sale of 5, 2 close and 3 open short at op.Preco, since pm and pos are
                // already zero.
                if (sobra > Tol)
                {
                    var aberto = Math.Abs(pos);
                    // With 2 at 100 and 1 more at 110, the average is (200 + 110) / 3 = 103.3333.
                    pm = (aberto * pm + sobra * op.Preco) / (aberto + sobra);
                    custos += opCust * sobra / opQt;
                    pos += dir * sobra;
                }
            }

            if (pos != 0m)
            {
                posicoes.Add(new PosicaoDeFuturo(ct.Id, ct.Codigo, g.Key.ContaId, pos, pm, custos, ct.Vencimento));
                // A posição que atravessa o vencimento precisa do encerramento
                // registrado, para o resultado nascer no mês do vencimento.
                if (ct.Vencimento is { } v && hojeIso is not null && string.CompareOrdinal(hojeIso, v) > 0)
                    avisos.Add($"«{ct.Codigo}»: a posição {(pos > 0m ? "comprada" : "vendida")} de {Contratos(Math.Abs(pos))} segue aberta depois do vencimento " +
                               $"({Dia(v)}). Registre a liquidação do vencimento como uma operação de encerramento, ao preço de liquidação da B3: o resultado " +
                               "nasce no encerramento (Lei 11.051/2004, art. 32, § 2º, II).");
            }
        }

        // O mesmo contrato comprado numa conta e vendido noutra.
        foreach (var p in posicoes.GroupBy(p => p.ContratoId).Where(x => x.Any(p => p.Comprada) && x.Any(p => !p.Comprada)))
            avisos.Add($"«{p.First().Codigo}»: há posição comprada numa conta e vendida noutra. Na B3 cada corretora guarda a sua posição, e uma não encerra a outra: o resultado de cada uma nasce quando ela se encerra, ou na liquidação do vencimento. Se foi engano de conta, corrija a operação.");

        return new HistoriaDeFuturos(resultados, retencoes, posicoes, avisos);
    }
}
