using System.Globalization;
using BRABELIX.Import.B3;

namespace BRABELIX.Import.Btg;

/// <summary>
/// A aba «Renda Variavel» do BTG, dentro do XLSX do extrato consolidado. Cada
/// transação decide uma conta certa — e o que ela não sabe dizer fica
/// <i>fora com o motivo</i> (a garantia de nunca inventar):
/// <list type="bullet">
///   <item><b>Transação</b>: «Compra» → Compra; «Venda» → Venda; «Juros S/ Capital» →
///     JCP; «Recebimento Dividendos» → Dividendo; «Rendimento» → Rendimento
///     (a diferença entre o <b>Valor Bruto</b> e o Líquido é o IRRF, que volta
///     como informação);</item>
///   <item>«Depósito»: a posição vinda de outra custódia entra como compra, sem
///     dinheiro saindo da conta;</item>
///   <item>«Exercicio Subscrição»: o preço unitário é derivado do próprio extrato
///     (Valor Bruto ÷ quantidade);</item>
///   <item>«Direito de Subscrição»: o crédito do direito — o recibo entra na posição
///     sem custo (nada saiu da conta); o «Vencimento» do direito não exercido o tira
///     da posição, sem valor. A «Troca de Nome» (o recibo virou a ação) se ajusta
///     na tela de ativos;</item>
///   <item>«Retirada» é transferência de custódia (a posição foi para outra corretora):
///     atravessa fora, com orientação de ajuste manual — não é venda;</item>
///   <item>«Aluguel», «Opção»: ficam FORA com o motivo — a opção vem da nota de
///     corretagem, que traz a série, o prêmio e os custos.</item>
/// </list>
///
/// O ticker sai do código (<see cref="B3Movimentacao.TickerDe"/>).
/// </summary>
public static class BtgRendaVariavel
{
    public const string Aba = "Renda Variavel";

    /// <summary>O XLSX É o extrato da conta de investimento (BTG tem mais de uma conta)?</summary>
    public static bool EhExtratoDaContaInvestimento(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas)
        => (abas.ContainsKey(Aba) || BtgRendaFixa.TemAbas(abas) || BtgCripto.TemAba(abas)) && ExtratoBtgXlsx.TemCapaDoBtg(abas);

    public static IReadOnlyList<LinhaB3> Ler(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas, List<string> erros)
    {
        if (!abas.TryGetValue(Aba, out var linhas)) return Array.Empty<LinhaB3>();
        var saida = new List<LinhaB3>();
        var ids = new ExtratoDeArquivo.Contador("btgrv");

        string[]? cab = null;
        var secao = "";
        for (var i = 0; i < linhas.Count; i++)
        {
            var r = linhas[i];
            var celulas = r.Where(c => c.Trim().Length > 0).Select(c => c.Trim()).ToList();
            if (celulas.Count == 0) continue;
            // A section line has to start with "Movimentação >"; the block name is whatever
            // follows it.
            if (celulas[0].StartsWith("Movimentação >", StringComparison.OrdinalIgnoreCase))
            {
                // Movimentação > Compra / Venda / Aluguel / Opção
                secao = celulas[0]["Movimentação >".Length..].Trim();
                cab = null;
                continue;
            }
            // Unlike fixed income, any row whose first non-empty cell is "Data" resets the header.
            if (celulas[0] == "Data") { cab = r; continue; }
            if (cab is null || secao.Length == 0) continue;

            string Val(string[] inicios)
            {
                var k = Array.FindIndex(cab, c => inicios.Any(i => c.Trim().StartsWith(i, StringComparison.OrdinalIgnoreCase)));
                return k < 0 || k >= r.Length ? "" : r[k].Trim();
            }
            var data = XlsxMinimo.DataIso(Val(["Data"]));
            if (data is null) continue;

            // Lending and option sections are skipped before the code is checked, so they never
            // produce the "no code" error.
            if (secao.Contains("Aluguel", StringComparison.OrdinalIgnoreCase))
            {
                saida.Add(Fora(data, Val(["Código"]), "aluguel: " + Val(["Transação"]),
                    "aluguel de ações: o BRABELIX não apura o aluguel (a posição não muda)", ids, i));
                continue;
            }
            if (secao.Contains("Opç", StringComparison.OrdinalIgnoreCase) ||
                secao.Contains("Opc", StringComparison.OrdinalIgnoreCase))
            {
                saida.Add(Fora(data, Val(["Código"]), "opção: " + Val(["Transação"]),
                    "opção: importe a nota de corretagem da opção (o PDF da corretora) — é ela que traz a série, o prêmio e os custos", ids, i));
                continue;
            }
            var transacao = Val(["Transação"]).ToUpperInvariant();
            var codigo = Val(["Código"]).ToUpperInvariant();
            // This reports the error with a 1-based row number and adds no line, unlike the
            // skipped-with-reason cases.
            if (codigo.Length == 0) { erros.Add($"linha {i + 1} ({secao}): sem código"); continue; }
            var qtd = XlsxMinimo.Numero(Val(["Qtde"]));
            var preco = XlsxMinimo.Numero(Val(["Preço R$", "Preço"]));
            var bruto = XlsxMinimo.Numero(Val(["Valor Bruto"]));
            var custos = XlsxMinimo.Numero(Val(["Corretagem"]));
            var valor = XlsxMinimo.Numero(Val(["Valor Líquido", "Valor Liquido"]));
            var ticker = B3Movimentacao.TickerDe(codigo);
            var movimentacao = secao + " · " + transacao;

            // Matching is exact on the upper-cased text, so both accented and unaccented spellings
            // are listed; any other spacing falls through to default.
            switch (transacao)
            {
                case "COMPRA" or "VENDA":
                    if (qtd is null or <= 0 || preco is null)
                    { saida.Add(Fora(data, codigo, movimentacao, "compra/venda sem quantidade ou preço", ids, i)); continue; }
                    saida.Add(Linha(data, transacao == "COMPRA" ? DestinoB3.Compra : DestinoB3.Venda,
                        qtd.Value, preco.Value, bruto, false, movimentacao, transacao, codigo, ticker, custos, i, ids));
                    break;
                case "DEPÓSITO" or "DEPOSITO":
                    // Posição vinda de outra custódia: entra como compra, sem desembolso na conta.
                    if (qtd is null or <= 0 || preco is null)
                    { saida.Add(Fora(data, codigo, movimentacao, "depósito de custódia sem quantidade ou preço", ids, i)); continue; }
                    saida.Add(Linha(data, DestinoB3.Compra, qtd.Value, preco.Value, bruto, true, movimentacao, transacao, codigo, ticker, custos, i, ids));
                    break;
                case "EXERCICIO SUBSCRICAO" or "EXERCÍCIO SUBSCRIÇÃO":
                    // The unit price is derived from the gross amount: 1000.00 gross for 40 units
                    // gives a price of 25.000000, rounded to 6 places.
                    if (qtd is null or <= 0 || bruto is null or <= 0)
                    { saida.Add(Fora(data, codigo, movimentacao, "exercício de subscrição sem valor (o direito, não o recibo)", ids, i)); continue; }
                    saida.Add(Linha(data, DestinoB3.Compra, qtd.Value, Math.Round(bruto.Value / qtd.Value, 6), bruto, false, movimentacao, transacao, codigo, ticker, custos, i, ids));
                    break;
                case "JUROS S/CAPITAL" or "JUROS S/ CAPITAL":
                    if (valor is null or <= 0) { saida.Add(Fora(data, codigo, movimentacao, "JCP sem valor líquido", ids, i)); continue; }
                    saida.Add(Linha(data, DestinoB3.Jcp, qtd, valor.Value, movimentacao, transacao, codigo, ticker, i, ids));
                    break;
                case "RECEBIMENTO DIVIDENDOS" or "DIVIDENDOS":
                    if (valor is null or <= 0) { saida.Add(Fora(data, codigo, movimentacao, "dividendo sem valor", ids, i)); continue; }
                    saida.Add(Linha(data, DestinoB3.Dividendo, qtd, valor.Value, movimentacao, transacao, codigo, ticker, i, ids));
                    break;
                case "RENDIMENTO":
                    // Rendimento: entra pelo líquido; a diferença para o bruto é o IR retido.
                    if (valor is null or <= 0) { saida.Add(Fora(data, codigo, movimentacao, "rendimento sem valor", ids, i)); continue; }
                    // Withheld tax is recorded only when gross and net differ by at least one
                    // cent: 105.00 gross and 100.00 net record IrRetido 5.00, while 100.004
                    // against 100.00 records nothing.
                    if (bruto is { } b && Math.Abs(b - valor.Value) >= 0.01m)
                    {
                        var ir = b - valor.Value;
                        saida.Add(Linha(data, DestinoB3.Rendimento, qtd, valor.Value, movimentacao, transacao, codigo, ticker, i, ids)
                            with { IrRetido = Math.Round(ir, 2), Motivo =
                                $"IR retido de {ir.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}: "
                                + "entra como rendimento com o IRRF informado — confira o tipo do provento na tela de proventos" });
                        break;
                    }
                    saida.Add(Linha(data, DestinoB3.Rendimento, qtd, valor.Value, movimentacao, transacao, codigo, ticker, i, ids));
                    break;
                case "RETIRADA":
                    saida.Add(Fora(data, codigo, movimentacao,
                        "retirada de custódia (a posição foi para outra corretora): não é venda — o BRABELIX não apura; ajuste a posição na tela de operações, se for o caso", ids, i));
                    break;
                case "DIREITO SUBSCRICAO" or "DIREITO SUBSCRIÇÃO":
                    // Crédito do direito de subscrição: O RECIBO ENTRA NA POSIÇÃO — sem custo, porque
                    // nada pago saiu da conta.
                    if (qtd is null or <= 0) { saida.Add(Fora(data, codigo, movimentacao, "direito de subscrição sem quantidade", ids, i)); continue; }
                    // Price and gross are zero and the line is marked as having no cash, so the
                    // units enter the position at zero cost.
                    saida.Add(Linha(data, DestinoB3.Compra, qtd.Value, 0m, 0m, true, movimentacao, transacao, codigo, ticker, custos, i, ids)
                        with { Motivo = "direito de subscrição creditado: entra na posição com as unidades recebidas, sem custo pago (nada saiu da conta)" });
                    break;
                case "TROCA DE NOME":
                    saida.Add(Fora(data, codigo, movimentacao, "troca de nome (o recibo virou a ação): ajuste o ativo em Investimentos › Ativos", ids, i));
                    break;
                case "EVENTO DE BOLSA":
                    saida.Add(Fora(data, codigo, movimentacao, "evento de bolsa sem valor: não é operação", ids, i));
                    break;
                default:
                    // Any transaction starting with "VENCIMENTO" is treated here as an expired
                    // subscription right.
                    if (transacao.StartsWith("VENCIMENTO", StringComparison.Ordinal))
                    {
                        // Vencimento: o DIREITO DE SUBSCRIÇÃO não exercido que VENCEU —
                        // a posição do recibo ZERA, sem valor (nada entrou na conta)
                        if (qtd is null or <= 0) { saida.Add(Fora(data, codigo, movimentacao, "vencimento do direito de subscrição sem quantidade", ids, i)); break; }
                        // A Venda at zero price with no cash removes the units and records no
                        // proceeds.
                        saida.Add(Linha(data, DestinoB3.Venda, qtd.Value, 0m, 0m, true, movimentacao, transacao, codigo, ticker, custos, i, ids)
                            with { Motivo = "o direito de subscrição venceu sem ser exercido: sai da posição, sem valor (nada entrou na conta)" });
                        break;
                    }
                    saida.Add(Fora(data, codigo, movimentacao, $"«{transacao}»: o BRABELIX não importa este movimento do BTG", ids, i));
                    break;
            }
        }
        if (saida.Count == 0) erros.Add("a aba «" + Aba + "» não tem movimentações");
        return saida;
    }

    /// <summary>
    /// The id of a skipped line ignores quantity and value, so two skipped rows with the same date,
    /// code and movement get ids that differ only through the counter.
    /// </summary>
    private static LinhaB3 Fora(string data, string codigo, string movimentacao, string motivo,
        ExtratoDeArquivo.Contador ids, int ordem) => new(
        data, "", movimentacao, codigo, B3Movimentacao.TickerDe(codigo), "BTG Pactual", null, null, null,
        DestinoB3.Ignorado, motivo, ids.Id(data, movimentacao, codigo, "fora"), ordem);

    /// <summary>
    /// Compra is marked as a credit and everything else as a debit, the opposite of the
    /// fixed-income convention; a missing gross amount enters the id as 0.
    /// </summary>
    private static LinhaB3 Linha(string data, DestinoB3 destino, decimal q, decimal p, decimal? bruto,
        bool semDinheiro, string movimentacao, string transacao, string codigo, string ticker, decimal? custos,
        int ordem, ExtratoDeArquivo.Contador ids) => new(
        data, destino == DestinoB3.Compra ? "Credito" : "Debito", movimentacao, codigo, ticker, "BTG Pactual",
        q, p, bruto, destino, "",
        ids.Id(data, transacao, codigo, q.ToString(CultureInfo.InvariantCulture),
            p.ToString(CultureInfo.InvariantCulture), bruto.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)), ordem)
    { Custos = custos ?? 0m, SemDinheiro = semDinheiro };

    /// <summary>
    /// Income lines are always credits with no unit price; the quantity is optional and enters the
    /// id as 0 when it is missing.
    /// </summary>
    private static LinhaB3 Linha(string data, DestinoB3 destino, decimal? qtd, decimal v, string movimentacao,
        string transacao, string codigo, string ticker, int ordem, ExtratoDeArquivo.Contador ids) => new(
        data, "Credito", movimentacao, codigo, ticker, "BTG Pactual", qtd, null, v,
        destino, "", ids.Id(data, transacao, codigo, qtd.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            v.ToString(CultureInfo.InvariantCulture)), ordem);
}
