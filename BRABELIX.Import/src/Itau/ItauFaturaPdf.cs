using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Itau;

/// <summary>
/// A fatura do cartão Itaú em PDF, em dois layouts: a mensal (com o «Resumo da fatura em R$»
/// e o «Total desta fatura») e a da página do portal (com o «Resumo da fatura do cartão:» e o
/// «Total da fatura»). As compras entram como débito e o pagamento da fatura anterior como
/// crédito; o resumo é conferido — se não fechar, a importação avisa, não corrige.
/// </summary>
public static class ItauFaturaPdf
{
    private static readonly Regex RxDia = new(@"^(\d{2})/(\d{2})$", RegexOptions.Compiled);
    private static readonly Regex RxData = new(@"(\d{2}/\d{2}/\d{4})", RegexOptions.Compiled);
    private static readonly Regex RxFinal = new(@"\d{4}\.XXXX\.XXXX\.(\d{4})", RegexOptions.Compiled);
    private static readonly Regex RxPagamento =
        new(@"^(?:Pagamento efetuado em|PAGAMENTO EFETUADO)\s+(\d{2}/\d{2}(?:/\d{4})?)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>A legenda da parcela grudada no fim do estabelecimento
    /// («ENDOSSO10/12»).</summary>
    private static readonly Regex RxParcelaGrudada =
        new(@"(?<=[\p{L}.])(\d{2}/\d{2})$", RegexOptions.Compiled);

    /// <summary>O resumo da fatura como o documento o traz.</summary>
    public sealed record Resumo(decimal? TotalAnterior, decimal? Pagamento, decimal? Lancamentos, decimal? Total, bool Aberta);

    public static bool EhFatura(IReadOnlyList<LinhaDeTexto> linhas) =>
        EhMensal(linhas) || EhDaPagina(linhas);

    private static bool EhMensal(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Contem("Cartão Itaú"))
        && linhas.Any(l => l.Contem("Resumo da fatura em R$"))
        && linhas.Any(l => l.Contem("Total desta fatura"));

    private static bool EhDaPagina(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Contem("ITAU EMPRESAS") && RxFinal.IsMatch(l.Texto))
        && linhas.Any(l => l.Contem("fatura do cartão:"))
        && linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "Total da fatura"));

    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo)
        => Ler(linhas, nomeArquivo, out _);

    /// <summary>O valor da coluna logo à direita da coluna do rótulo, na primeira linha em que
    /// ele aparece com um valor legível.</summary>
    private static decimal? Valor(IReadOnlyList<LinhaDeTexto> linhas, Func<string, bool> rotulo)
    {
        foreach (var l in linhas)
        {
            var c = l.Colunas.Select(x => x.Texto.Trim()).ToList();
            int i = c.FindIndex(t => rotulo(t));
            // A line whose next column is unreadable is skipped and the search goes on to later
            // lines.
            if (i >= 0 && i + 1 < c.Count && ValorDoPdf.Ler(c[i + 1]) is { } v) return v;
        }
        return null;
    }

    /// <summary>O carimbo «AAAA-MM-DD» de uma data já em ISO.</summary>
    private static DateTime Dia(string iso)
        => DateTime.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>O estabelecimento como a conta o conhece: uma linha, brancos comprimidos, e a
    /// legenda da parcela grudada no campo vira trecho à parte.</summary>
    public static string Memo(string texto)
        => RxParcelaGrudada.Replace(Regex.Replace(texto, @"\s+", " ").Trim(), " $1");

    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo, out Resumo resumo)
    {
        bool mensal = EhMensal(linhas);
        var avisos = new List<string>();
        // The card's last four digits come from the first masked number found. Without one, the
        // account is just "ITAU".
        string final = linhas.Select(l => RxFinal.Match(l.Texto)).FirstOrDefault(m => m.Success)?.Groups[1].Value ?? "";
        string? venc, fecha;
        if (mensal)
        {
            venc = ValorDoPdf.Data(DataDoRotulo("Vencimento:") ?? "");
            fecha = ValorDoPdf.Data(DataDoRotulo("Emissão:") ?? "");
        }
        else
        {
            // a da página não traz a emissão: o vencimento vem da linha com «Fechada»/«Aberta»
            // ou com «vencimento» e, na falta dela, da primeira data do documento; o fechamento
            // fica 13 dias antes do vencimento
            venc = null;
            foreach (var l in linhas)
            {
                if (!l.Colunas.Any(c => c.Texto.Trim() is "Fechada" or "Aberta")
                    && !l.Colunas.Any(c => c.Texto.Trim().StartsWith("vencimento", StringComparison.Ordinal)))
                    continue;
                venc = l.Colunas.Select(c => ValorDoPdf.Data(c.Texto.Trim())).FirstOrDefault(d => d != null);
                if (venc != null) break;
            }
            venc ??= linhas.SelectMany(l => l.Colunas).Select(c => ValorDoPdf.Data(c.Texto.Trim()))
                .FirstOrDefault(d => d != null);
            // The portal layout has no issue date, so closing is set 13 days before the due date.
            // Example: due 2024-03-20 gives closing 2024-03-07. Purchase years in DataDoDia depend
            // on this date.
            fecha = venc == null ? null : ExtratoDeArquivo.Iso(Dia(venc).AddDays(-13));
        }
        // Only the portal layout can report an open bill. The monthly layout always counts as
        // closed.
        bool aberta = !mensal && linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "Aberta"));
        // Without a closing date no purchase year can be set, so an empty document is returned
        // with a single warning.
        if (fecha == null)
        {
            resumo = new Resumo(null, null, null, null, aberta);
            return new OfxDocument("CARTAO", "ITAU" + (final.Length > 0 ? "-" + final : ""), "BRL", null,
                null, null, Array.Empty<OfxTransacao>(),
                ["a fatura não diz a emissão nem o vencimento: a data das compras não pode ser lida"]);
        }

        var dFechamento = Dia(fecha);
        // Every transaction carries this start, 15 days before closing.
        string inicio = ExtratoDeArquivo.Iso(dFechamento.AddDays(-15));
        var transacoes = new List<OfxTransacao>();
        // The id is built from date, upper-cased memo and amount. Re-importing the same line gives
        // the same id, which the open-bill warning relies on.
        var ids = new ExtratoDeArquivo.Contador("itaufat");
        bool naComprasPaginas = false;
        // na mensal só contam as colunas à esquerda de 360 pt; a tabela acaba no total dos
        // lançamentos (na mensal, também nas próximas parcelas e no total dos atuais)
        bool naFatura = false;
        foreach (var l in linhas)
        {
            // The stop takes effect on the line after the marker, so the marker line itself is
            // never read as a purchase.
            if (naFatura) break;
            // In the monthly layout only columns left of 360 pt are kept. Anything to their right
            // never counts as a purchase cell.
            var c = (mensal ? l.Colunas.Where(x => x.X < 360d) : l.Colunas)
                .Select(x => (x.X, x.Texto.Trim())).ToList();
            if (c.Count == 0) continue;
            string primeira = c[0].Item2;
            if (primeira.StartsWith("Compras parceladas - próximas", StringComparison.OrdinalIgnoreCase)
                || primeira.StartsWith("Total dos lançamentos atuais", StringComparison.OrdinalIgnoreCase)
                || primeira.StartsWith("Total de lançamentos, produtos", StringComparison.OrdinalIgnoreCase))
            {
                // In the monthly layout any of the three markers ends the table. In the portal
                // layout only "Total de lançamentos, produtos" ends it. The other two only pause
                // reading until the next "DATA … valor" header.
                if (mensal || primeira.StartsWith("Total de lançamentos, produtos", StringComparison.OrdinalIgnoreCase))
                    naFatura = true;
                naComprasPaginas = false;
                continue;
            }
            // «DATA … valor» abre a tabela (o cabeçalho se repete onde ela continua)
            if (c.Any(x => x.Item2 is "DATA" or "data")
                && c.Any(x => x.Item2.StartsWith("VALOR", StringComparison.Ordinal) || x.Item2 == "valor"))
            { naComprasPaginas = true; continue; }
            // Rows before a header, or not starting with "dd/mm", are ignored.
            if (!naComprasPaginas || !RxDia.IsMatch(primeira)) continue;

            // o valor em reais é a última coluna com cara de valor depois da data; o resto é
            // o estabelecimento
            string brl = c.Skip(1).LastOrDefault(x => ValorDoPdf.Parece(x.Item2)).Item2;
            string estabel = string.Join(" ", c.Skip(1).Where(x => !ValorDoPdf.Parece(x.Item2)).Select(x => x.Item2));
            string? data = DataDoDia(primeira);
            var valor = ValorDoPdf.Ler(brl);
            if (data == null || valor == null)
            { avisos.Add($"p.{l.Pagina + 1} «{l.Texto}»: data ou valor ilegível; a linha ficou de fora"); continue; }

            string memo = Memo(estabel);
            // a compra da fatura é gasto; um estorno (valor negativo) entra como crédito
            decimal gasto = -valor.Value;
            transacoes.Add(new OfxTransacao(gasto >= 0 ? "CREDIT" : "DEBIT", data, gasto,
                ids.Id(data, memo.ToUpperInvariant(), ExtratoDeArquivo.Dinheiro(gasto)), memo, null, inicio));
        }

        // o pagamento da fatura anterior: a célula «Pagamento efetuado em dd/mm» com o valor na
        // coluna seguinte; entra como crédito
        decimal? pagamento = null;
        foreach (var l in linhas)
        {
            var celulas = l.Colunas.Select(c => c.Texto.Trim()).ToList();
            int i = celulas.FindIndex(c => RxPagamento.IsMatch(c));
            if (i >= 0 && i + 1 < celulas.Count)
            {
                string dp = RxPagamento.Match(celulas[i]).Groups[1].Value;
                decimal? v = ValorDoPdf.Ler(celulas[i + 1]);
                // A 10-character capture is a full "dd/mm/aaaa" date. A shorter one is "dd/mm" and
                // gets its year from the closing date.
                string? d = dp.Length == 10 ? ValorDoPdf.Data(dp) : DataDoDia(dp);
                if (d == null || v == null)
                { avisos.Add($"o pagamento «{l.Texto}» é ilegível; ficou de fora"); break; }
                // The payment is stored as a positive credit whatever sign the document prints.
                pagamento = Math.Abs(v.Value);
                transacoes.Add(new OfxTransacao("CREDIT", d, pagamento.Value,
                    ids.Id(d, "PAGAMENTO EFETUADO", ExtratoDeArquivo.Dinheiro(pagamento.Value)),
                    "Pagamento efetuado", null, inicio));
                // Only the first payment cell is taken, readable or not.
                break;
            }
        }

        decimal? anterior;
        decimal? lancamentos;
        decimal? totalFat;
        if (mensal)
        {
            anterior = Valor(linhas, t => t == "Total da fatura anterior");
            lancamentos = Valor(linhas, t => t == "Lançamentos atuais");
            totalFat = Valor(linhas, t => t == "Total desta fatura");
            decimal financiado = Valor(linhas, t => t == "Saldo financiado") ?? 0m;
            // The check runs only when the previous total, the current charges and the bill total
            // were all read. A missing payment or financed balance counts as zero. Example: 500 -
            // 500 + 0 + 320 must match 320.
            if (anterior is { } a && lancamentos is { } ltot && totalFat is { } t
                && !ValorDoPdf.Fecha(a - (pagamento ?? 0) + financiado + ltot, t))
                avisos.Add("o resumo da fatura não fecha (total anterior menos o pagamento mais os lançamentos " +
                           "diferente do total desta fatura); confira antes de gravar");
        }
        else
        {
            anterior = Valor(linhas, t => t == "Total fatura anterior");
            decimal nacional = Valor(linhas, t => t == "Lançamentos nacionais") ?? 0m;
            // Despite its name, this sum holds national plus international charges.
            decimal estrangeiro = nacional + (Valor(linhas, t => t == "Lançamentos internacionais") ?? 0m);
            lancamentos = estrangeiro + (Valor(linhas, t => t == "Total de produtos, serviços e encargos") ?? 0m);
            totalFat = Valor(linhas, t => t == "Total da fatura");
            decimal saldoAnt = Valor(linhas, t => t == "Saldo da fatura anterior") ?? 0m;
            // Here the charges value is always set, because missing parts default to zero. Only a
            // missing bill total skips the check.
            if (totalFat is { } tot && !ValorDoPdf.Fecha(saldoAnt + lancamentos.Value, tot))
                avisos.Add("o resumo da fatura não fecha (saldo anterior mais os lançamentos diferente do " +
                           "total da fatura); confira antes de gravar");
        }

        // o balanço das linhas lidas contra o total dos lançamentos do resumo
        decimal lido = -transacoes.Where(t => t.Memo != "Pagamento efetuado").Sum(t => t.Valor);
        // In the portal layout this check always runs, since the charges value there is never
        // null.
        if (lancamentos is { } l2 && !ValorDoPdf.Fecha(lido, l2))
            avisos.Add($"as linhas lidas ({ValorDoPdf.Br(lido)}) não dão os lançamentos da fatura " +
                       $"({ValorDoPdf.Br(l2)}); confira antes de gravar");
        if (aberta)
            avisos.Add("a fatura ainda está aberta: as compras podem mudar até o fechamento — importe de " +
                       "novo a fatura fechada (as linhas iguais não entram duas vezes)");
        if (transacoes.Count == 0)
            avisos.Add("nenhum lançamento reconhecido na fatura («dd/mm · estabelecimento · valor»)");

        resumo = new Resumo(anterior, pagamento, lancamentos, totalFat, aberta);
        return new OfxDocument("CARTAO", "ITAU" + (final.Length > 0 ? "-" + final : ""), "BRL", null,
            ExtratoDeArquivo.Iso(dFechamento.AddMonths(-1)), fecha, transacoes, avisos);

        // a data «dd/mm/aaaa» da primeira coluna que começa pelo rótulo
        string? DataDoRotulo(string prefixo)
            => linhas.SelectMany(l => l.Colunas).Select(c => c.Texto.Trim())
                .Where(t => t.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                .Select(t => RxData.Match(t)).FirstOrDefault(m => m.Success)?.Groups[1].Value;

        // a data da linha a partir do dia/mês e do ano do fechamento; passando do fechamento
        // (mais cinco dias), é do ano anterior
        string? DataDoDia(string ddmm)
        {
            var m = RxDia.Match(ddmm);
            if (!m.Success) return null;
            string? d = LeituraDoPdf.DataIso(dFechamento.Year.ToString("0000"), m.Groups[2].Value, m.Groups[1].Value);
            if (d == null) return null;
            // The year is first taken from the closing date. If the date lands more than five days
            // after closing, it belongs to the previous year. Example: closing 2024-01-10 and line
            // "28/12" gives 2024-12-28, which is past 2024-01-15, so it becomes 2023-12-28.
            if (Dia(d) > dFechamento.AddDays(5))
                d = LeituraDoPdf.DataIso((dFechamento.Year - 1).ToString("0000"), m.Groups[2].Value, m.Groups[1].Value);
            return d;
        }
    }
}
