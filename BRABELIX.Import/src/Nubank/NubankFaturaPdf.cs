using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Nubank;

/// <summary>
/// A fatura em PDF do cartão Nubank: as linhas de texto (colunas com a coordenada X, via
/// <see cref="LeituraDoPdf"/>) viram o <see cref="OfxDocument"/> de sempre, extrato de cartão.
/// A data de emissão («EMISSÃO E ENVIO dd MMM aaaa») ancora no ano as datas «dd MMM» dos
/// lançamentos. Depois de «TRANSAÇÕES», cada linha «dd MMM · estabelecimento · valor» vira um
/// lançamento; as que vêm depois de «Pagamentos» somam também os pagamentos lidos. O quadro
/// «RESUMO DA FATURA ATUAL», até «PRÓXIMAS FATURAS», traz Fatura anterior, Pagamento recebido,
/// Total de compras de todos os cartões, IOF de compras internacionais, Outros lançamentos e
/// Total a pagar, para o fechamento contra os lançamentos. Valores em reais.
/// </summary>
public static class NubankFaturaPdf
{
    private static readonly Regex RxEmissao =
        new(@"^EMISSÃO E ENVIO (\d{2}) ([A-Z]{3}) (\d{4})$", RegexOptions.Compiled);
    private static readonly Regex RxDia = new(@"^(\d{2}) ([A-Z]{3})$", RegexOptions.Compiled);
    private static readonly Regex RxFinal = new(@"^•+\s*(\d{4})$", RegexOptions.Compiled);   // o adicional

    /// <summary>As colunas da fatura do Nubank: a faixa da emissão e as do resumo e das transações.</summary>
    public static bool EhFatura(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Colunas.Any(c => RxEmissao.IsMatch(c.Texto.Trim())))
        && linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "RESUMO DA FATURA ATUAL"))
        && linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "TRANSAÇÕES"));

    /// <summary>O total do resumo da fatura: o rótulo e o valor na coluna seguinte.</summary>
    private static decimal? DoResumo(IReadOnlyList<LinhaDeTexto> linhas, Func<string, bool> rotulo)
    {
        foreach (var linha in linhas)
        {
            var colunas = linha.Colunas.Select(c => c.Texto.Trim()).ToList();
            // Only the first column that matches the label is used. If the column after it doesn't
            // read as a value, the search moves on to the next line. The first readable pair wins.
            int i = colunas.FindIndex(c => rotulo(c));
            if (i >= 0 && i + 1 < colunas.Count)
                if (Valor(colunas[i + 1]) is { } valor) return valor;
        }
        return null;
    }

    /// <summary>O valor como o PDF o traz: «−», «R$», o milhar de ponto e a vírgula.</summary>
    private static decimal? Valor(string texto) =>
        ValorDoPdf.Ler(texto.Replace('−', '-'));

    /// <summary>A data <c>yyyy-MM-dd</c> da data «dd MMM aaaa» ou <c>null</c>.</summary>
    private static string DataDe(Match m)
    {
        int mes = ValorDoPdf.Mes(m.Groups[2].Value);
        // A null here lets the FirstOrDefault in Ler skip an emission line whose month is not read
        // and try the next match.
        if (mes <= 0) return null!;
        return LeituraDoPdf.DataIso(m.Groups[3].Value, mes.ToString("00", CultureInfo.InvariantCulture), m.Groups[1].Value);
    }

    /// <summary>A leitura da fatura: o <see cref="OfxDocument"/> com o resumo na frente e os lançamentos.</summary>
    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo) =>
        Ler(linhas, nomeArquivo, out _);

    public sealed record Resumo(decimal? Anterior, decimal? Pagamento, decimal? Compras, decimal? Iof, decimal? Outros,
                                decimal? Total);

    /// <param name="resumo">O resumo da fatura lido, para o fechamento contra os lançamentos e
    /// os encargos na hora da revisão (<see cref="ContasDeCartao"/>).</param>
    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo, out Resumo resumo)
    {
        // A emissão ancora as datas dos lançamentos; a data de lançamento dos itens é 15 dias antes dela.
        var advertencias = new List<string>();
        string emissao = linhas.SelectMany(l => l.Colunas).Select(c => c.Texto.Trim()).Select(t => RxEmissao.Match(t))
            .Where(m => m.Success).Select(DataDe).FirstOrDefault(d => d != null)!;
        // Without the emission year no «dd MMM» date can be anchored. The document is returned
        // with no transactions and an empty summary.
        if (emissao == null)
        {
            resumo = new Resumo(null, null, null, null, null, null);   // nada a fechar
            return new OfxDocument("CARTAO", "NUBANK", "BRL", null, null, null, Array.Empty<OfxTransacao>(),
                new[] { "a fatura não diz a emissão («EMISSÃO E ENVIO dd MMM aaaa»): a data das compras não pode ser lida" });
        }
        var hoje = DateTime.ParseExact(emissao, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The items carry a document date 15 days before the emission.
        string docData = ExtratoDeArquivo.Iso(hoje.AddDays(-15));

        // Na fatura a compra é positiva (no extrato do cartão é o débito); depois de «Pagamentos»
        // os lançamentos somam também os pagamentos lidos.
        var transacoes = new List<OfxTransacao>();
        var contador = new ExtratoDeArquivo.Contador("nubankfat");
        bool promete = false, depois = false;
        decimal pagamento = 0m;
        foreach (var linha in linhas)
        {
            var cs = linha.Colunas.Select(c => c.Texto.Trim()).Where(t => t.Length > 0).ToList();
            if (cs.Count == 0) continue;
            if (cs[0] == "TRANSAÇÕES") { promete = true; continue; }
            // Lines are ignored until the «TRANSAÇÕES» heading first appears. After that the flag
            // stays on for the rest of the file.
            if (!promete) continue;                                              // o que vem antes das transações
            // Once set, depois never resets, so every dated line after «Pagamentos» also counts in
            // pagamento.
            if (cs[0] == "Pagamentos") { depois = true; continue; }             // desse em diante entram os pagamentos (a soma desses)
            if (!RxDia.IsMatch(cs[0])) continue;                                // rodapés, final, a casca do adicional
            // A line needs at least the day, something in between and a value. The last column is
            // always taken as the value.
            if (cs.Count < 3) continue;                                         // só a primeira coluna impressa: nada a contar
            // O valor é o da última coluna da linha; o estabelecimento é o que está entre o dia e ele.
            var valor = Valor(cs[cs.Count - 1]);
            string data = Data(cs[0], hoje);
            // An unreadable line is reported with its 1-based page and its text, and it is not
            // imported.
            if (data == null || valor == null) { advertencias.Add($"p.{linha.Pagina + 1} «{linha.Texto}»: data ou valor ilegível; a linha ficou de fora"); continue; }
            var desc = cs.Skip(1).Take(cs.Count - 2).ToList();
            // The card-final column of an additional card is dropped so it stays out of the name
            // and the id.
            if (desc.Count > 0 && RxFinal.IsMatch(desc[0])) desc.RemoveAt(0);   // o final «•••• dddd» do adicional
            string nome = Regex.Replace(string.Join(" ", desc), @"\s+", " ").Trim();
            // A purchase printed positive becomes a negative DEBIT. A negative printed value
            // becomes a positive CREDIT.
            decimal v = -valor.Value;                                            // a compra, positiva na fatura, vira débito
            if (depois) pagamento += v;
            // The id uses the date, the upper-cased name and the formatted amount. Differences in
            // letter case therefore don't change it.
            transacoes.Add(new OfxTransacao(v >= 0 ? "CREDIT" : "DEBIT", data, v, contador.Id(data, nome.ToUpperInvariant(), ExtratoDeArquivo.Dinheiro(v)), nome, null, docData));
        }

        // O quadro do resumo: de «RESUMO DA FATURA ATUAL» até «PRÓXIMAS FATURAS».
        int inicioResumo = linhas.ToList().FindIndex(l => l.Colunas.Any(c => c.Texto.Trim() == "RESUMO DA FATURA ATUAL"));
        // If «RESUMO DA FATURA ATUAL» is not found, the index is −1 and Math.Max makes the scan
        // start at the first line. The scan stops at «PRÓXIMAS FATURAS» so later tables cannot
        // supply the same labels.
        var quadroResumo = linhas.Skip(Math.Max(inicioResumo, 0)).TakeWhile(l => !l.Colunas.Any(c => c.Texto.Trim() == "PRÓXIMAS FATURAS")).ToList();

        decimal? anterior = DoResumo(quadroResumo, t => t == "Fatura anterior"),
                 pagamentoFatura = DoResumo(quadroResumo, t => t == "Pagamento recebido"),
                 compras = DoResumo(quadroResumo, t => t.StartsWith("Total de compras de todos os cartões", StringComparison.Ordinal)),
                 iof = DoResumo(quadroResumo, t => t == "IOF de compras internacionais"),
                 outros = DoResumo(quadroResumo, t => t == "Outros lançamentos"),
                 total = DoResumo(quadroResumo, t => t == "Total a pagar");
        resumo = new Resumo(anterior, pagamentoFatura, compras, iof, outros, total);

        // O fechamento: os lançamentos lidos (sem os pagamentos) contra as compras, o IOF e os outros
        // lançamentos do resumo; os pagamentos lidos contra o pagamento recebido; e o próprio resumo.
        decimal valorTransacoes = compras ?? 0m, marcado = iof ?? 0m, fora = outros ?? 0m,
            valorCompras = valorTransacoes + marcado + fora, soPagamentos = -transacoes.Sum(t => t.Valor) + pagamento;
        // This check runs only when the summary shows the purchases total. An absent IOF or Outros
        // counts as zero in valorCompras.
        if (compras != null && !ValorDoPdf.Fecha(soPagamentos, valorCompras))
            advertencias.Add($"as linhas lidas ({ValorDoPdf.Br(soPagamentos)}) não dão as compras, o IOF e os outros lançamentos da fatura ({ValorDoPdf.Br(valorCompras)}); confira antes de gravar");
        // Payment lines were negated when read, so pagamento is flipped back before it is compared
        // with «Pagamento recebido» as printed.
        if (pagamentoFatura is { } pg && !ValorDoPdf.Fecha(-pagamento, pg))
            advertencias.Add($"os pagamentos lidos ({ValorDoPdf.Br(pagamento)}) não dão o pagamento recebido da fatura ({ValorDoPdf.Br(-pg)}); confira antes de gravar");
        // The summary is added with its own signs, for example 500 + (−500) + 150 = 150 against
        // «Total a pagar». All four values must be read; otherwise the check is skipped.
        if (anterior is { } ant && pagamentoFatura is { } pag && total is { } tot && compras != null
            && !ValorDoPdf.Fecha(ant + pag + valorCompras, tot))
            advertencias.Add("o resumo da fatura não fecha (a fatura anterior menos o pagamento mais as compras, o IOF e os outros lançamentos diferente do total a pagar); confira antes de gravar");
        if (transacoes.Count == 0) advertencias.Add("nenhum lançamento reconhecido na fatura («dd MMM · estabelecimento · valor»)");

        // O período do extrato: de um mês antes da emissão até a emissão.
        return new OfxDocument("CARTAO", "NUBANK", "BRL", null, ExtratoDeArquivo.Iso(hoje.AddMonths(-1)), emissao, transacoes, advertencias);
    }

    /// <summary>
    /// A data «dd MMM» de um lançamento, ancorada no ano da emissão da fatura: o mês que
    /// ultrapassa o da emissão é do ano anterior. <c>null</c> quando o mês não é lido.
    /// </summary>
    private static string? Data(string ddmmm, DateTime hoje)
    {
        var m = RxDia.Match(ddmmm);
        int mes = m.Success ? ValorDoPdf.Mes(m.Groups[2].Value) : 0;
        if (mes == 0) return null;
        // A month later than the emission month belongs to the previous year: with emission 10 JAN
        // 2025, «28 DEZ» becomes 2024-12-28 and «05 JAN» becomes 2025-01-05. A month equal to the
        // emission month stays in the emission year.
        int ano = mes > hoje.Month ? hoje.Year - 1 : hoje.Year;
        return LeituraDoPdf.DataIso(ano.ToString("0000", CultureInfo.InvariantCulture),
                                    mes.ToString("00", CultureInfo.InvariantCulture), m.Groups[1].Value);
    }
}
