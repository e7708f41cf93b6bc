using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;
using static BRABELIX.Import.Btg.ExtratoDeArquivo;

namespace BRABELIX.Import.Btg;

/// <summary>
/// Leitura da fatura do cartão do BTG Pactual — «fatura de Outubro de 2026», o «cartão final 1234» e os lançamentos «dd Mês · descrição · R$ valor».
/// <para>Sinal do gasto igual ao extrato da conta: compra negativa (débito), estorno/crédito positivo. O que o total de compras e despesas tem a mais
/// do que as linhas lidas entra como um lançamento residual, com o rótulo da caixa do resumo que casar com o valor.</para>
/// </summary>
public static class FaturaBtgPdf
{
    private static readonly string[] MesesCurtos = { "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" };
    private static readonly string[] MesesLongos =
    {
        "janeiro", "fevereiro", "março", "abril", "maio", "junho", "julho", "agosto", "setembro", "outubro", "novembro", "dezembro",
    };

    public static bool EhFatura(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Contem("BTG Pactual")) && linhas.Any(l => RxCabecalho.IsMatch(l.Texto)) && linhas.Any(l => RxFinal.IsMatch(l.Texto));

    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo)
    {
        var avisos = new List<string>();
        var cab = linhas.Select(l => RxCabecalho.Match(l.Texto)).FirstOrDefault(m => m.Success);
        if (cab == null) return new OfxDocument("CARTAO", null, "BRL", null, null, null, [], ["a fatura não diz o mês («fatura de Setembro de 2026»)"]);
        // IndexOf returns -1 for an unknown month name, so adding 1 makes 0 the "not found" value
        // tested below.
        var mesFatura = Array.IndexOf(MesesLongos, cab.Groups[1].Value.ToLowerInvariant()) + 1;
        var anoFatura = int.Parse(cab.Groups[2].Value, CultureInfo.InvariantCulture);
        if (mesFatura == 0) return new OfxDocument("CARTAO", null, "BRL", null, null, null, [], [$"mês da fatura ilegível «{cab.Groups[1].Value}»"]);
        // Limiting the year keeps the DateTime built later, and the year-before arithmetic, inside
        // a valid range.
        if (anoFatura is < 1901 or > 2100) return new OfxDocument("CARTAO", null, "BRL", null, null, null, [], [$"ano da fatura ilegível «{cab.Groups[2].Value}»"]);

        var final = linhas.Select(l => RxFinal.Match(l.Texto)).FirstOrDefault(m => m.Success);
        var ultimos4 = final?.Groups[1].Value ?? "";

        // PERÍODO DE COMPRAS E VENCIMENTO (dd/MM)
        DateTime? periodoIni = null, periodoFim = null, vencimento = null;
        foreach (var l in linhas)
        {
            var pm = RxPeriodo.Match(l.Texto);
            // Only the first period and the first due date found are used; later repeats on other
            // pages are ignored.
            if (pm.Success && periodoIni == null) { periodoIni = Cdq(pm.Groups[1].Value); periodoFim = Cdq(pm.Groups[2].Value); }
            var vm = RxVencimento.Match(l.Texto);
            if (vm.Success && vencimento == null) vencimento = Cdq(vm.Groups[1].Value);
        }
        // período cruzando o fim do ano: o início real é do ano anterior
        if (periodoIni.HasValue && periodoFim.HasValue && periodoIni.Value > periodoFim.Value) periodoIni = periodoIni.Value.AddYears(-1);
        // The statement date is the midpoint of the period, rounded down. Example: 05/09 to 04/10
        // is 29 days, giving 19/09.
        var data = periodoIni.HasValue && periodoFim.HasValue
            ? periodoIni.Value.AddDays(Math.Floor((periodoFim.Value - periodoIni.Value).TotalDays / 2))
            : vencimento?.AddDays(-4) ?? new DateTime(anoFatura, mesFatura, 1);   // sem o período: quatro dias antes do vencimento; sem ele, o dia 1º do mês da fatura
        if (!periodoIni.HasValue) avisos.Add("a fatura não diz o período de compras — a data da fatura foi estimada");

        // ÂNCORA POR LINHA: cada lançamento é «dd Mês · descrição · R$ valor» nas colunas da linha
        var txs = new List<OfxTransacao>();
        var ids = new Contador("btgfat");
        foreach (var l in linhas)
        {
            DateTime? dataDoLancamento = null;
            var desc = new StringBuilder();
            // A date token starts a new entry and clears the description; the tokens after it
            // build the memo until an amount token closes the entry.
            foreach (var (_, token) in l.Colunas)
            {
                var t = token.Trim();
                var dm = RxDia.Match(t);
                if (dm.Success)
                {
                    // An unknown month abbreviation gives 0, which Cdp rejects with null, so
                    // tokens that follow are skipped until the next valid date.
                    dataDoLancamento = Cdp(dm.Groups[1].Value, Array.IndexOf(MesesCurtos, dm.Groups[2].Value.ToLowerInvariant()) + 1);
                    desc.Clear();
                    continue;
                }
                if (dataDoLancamento == null) continue;   // texto antes de qualquer dia (borda da tabela, número de cartão)
                var vm = RxValor.Match(t);
                if (!vm.Success)
                {
                    if (desc.Length > 0) desc.Append(' ');
                    desc.Append(t);
                }
                else
                {
                    // valor que não cabe em decimal: a linha fica de fora com aviso
                    if (LerReais(vm.Groups[2].Value) is not { } p)
                    {
                        avisos.Add($"o valor «{t}» da fatura é grande demais para ser lido — a linha ficou de fora");
                        // Resetting the date makes the rest of the row wait for a fresh date
                        // before reading again.
                        dataDoLancamento = null; desc.Clear(); continue;
                    }
                    if (vm.Groups[1].Success) p = -p;   // estorno/crédito na fatura
                    var movimento = -p;   // sinal do extrato da conta: débito no cartão é negativo
                    var dt = dataDoLancamento.Value;
                    while (periodoFim.HasValue && dt > periodoFim.Value.AddDays(5)) dt = dt.AddYears(-1);   // data depois do fim do período (com folga de 5 dias) é do ano anterior
                    var memo = desc.ToString().Trim();
                    var dataIso = Iso(dt);
                    // The id keys on date, upper-cased memo and signed amount, so a change of case
                    // in the memo keeps the same id.
                    txs.Add(new OfxTransacao(movimento >= 0 ? "CREDIT" : "DEBIT", dataIso, movimento, ids.Id(dataIso, memo.ToUpperInvariant(), Dinheiro(movimento)), memo, null, Iso(data)));
                    dataDoLancamento = null; desc.Clear();
                }
            }
        }

        // SOMA DAS COMPRAS LIDAS × TOTAL DE COMPRAS E DESPESAS
        if (Cdr("Total de compras e despesas") is { } totalCompras)
        {
            // Only debits count; refunds are left out of the sum compared with the purchases
            // total.
            var somaLida = -txs.Where(t => t.Valor < 0).Sum(t => t.Valor);
            var sobra = Math.Round(totalCompras - somaLida, 2);
            // The residual is booked only when the total exceeds what was read by more than half a
            // cent.
            if (sobra > 0.005m)
            {
                // a diferença vira um lançamento: se casar com exatamente uma das caixas conhecidas do resumo, leva o rótulo dela
                var fatias = new[] { "Mensalidade do cartão de crédito", "Seguros", "Outros" }
                    .Select(Cds)
                    .Where(x => Math.Abs(x.valor - sobra) < 0.005m).ToList();
                // When no box matches, or more than one matches, a generic label is used and a
                // warning asks for review.
                var rotuloResidual = fatias.Count == 1 ? fatias[0].rotulo : "Outros valores da fatura";
                if (fatias.Count != 1)
                    avisos.Add($"{sobra.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} do total da fatura não foram lidos linha a linha e entraram como «{rotuloResidual}» — confira as compras desta fatura");
                // The residual is dated at the period end, or at the estimated statement date when
                // there is no period.
                var dataRes = Iso(periodoFim ?? data);
                txs.Add(new OfxTransacao("DEBIT", dataRes, -sobra, ids.Id(dataRes, rotuloResidual.ToUpperInvariant(), Dinheiro(-sobra)), rotuloResidual, null, Iso(data)));
            }
        }

        // This runs after the residual is added, so it flags only the case where the lines read
        // exceed the total.
        if (Cdr("Total de compras e despesas") is { } totalRef)
        {
            var somaLida = -txs.Where(t => t.Valor < 0).Sum(t => t.Valor);
            if (Math.Round(totalRef - somaLida, 2) < -0.005m)
                avisos.Add("as compras lidas passam do total da fatura — alguma linha (uma seção de parcelas futuras?) pode ter sido lida a mais: confira antes de confirmar");
        }
        if (txs.Count == 0) avisos.Add("nenhum lançamento reconhecido na fatura («dd Mês · descrição · R$ valor»)");

        return new OfxDocument("CARTAO", ultimos4.Length > 0 ? "BTG-" + ultimos4 : "BTG", "BRL", null, periodoIni.HasValue ? Iso(periodoIni.Value) : null, periodoFim.HasValue ? Iso(periodoFim.Value) : null, txs, avisos);

        // dia/mês da fatura: mês do lançamento maior que o da fatura é do ano anterior
        DateTime? Cdp(string diaMes, int mes1a12)
        {
            var dia = int.Parse(diaMes[..2], CultureInfo.InvariantCulture);
            // A month later than the invoice month belongs to the previous year. Example: on an
            // October 2026 invoice, "15 Nov" is 2025-11-15.
            var ano = mes1a12 > mesFatura ? anoFatura - 1 : anoFatura;
            if (mes1a12 is < 1 or > 12) return null;
            // Impossible days such as 30 Feb return null rather than throwing.
            if (dia < 1 || dia > DateTime.DaysInMonth(ano, mes1a12)) return null;
            return new DateTime(ano, mes1a12, dia);
        }

        // Input is "dd/MM"; the month sits at offset 3.
        DateTime? Cdq(string ddmm) => Cdp(ddmm, int.Parse(ddmm.Substring(3, 2), CultureInfo.InvariantCulture));

        // valor de uma caixa do resumo pelo rótulo: o valor é o token IMEDIATAMENTE depois do rótulo
        decimal? Cdr(string rotulo)
        {
            // The label must fill a whole token; partial text in a cell does not match, and only
            // the first matching line is used.
            var l = linhas.FirstOrDefault(x => x.Colunas.Any(c => c.Item2.Trim().Equals(rotulo, StringComparison.OrdinalIgnoreCase)));
            if (l == null) return null;
            var toks = l.Colunas.Select(c => c.Item2.Trim()).ToList();
            var i = toks.FindIndex(c => c.Equals(rotulo, StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i + 1 >= toks.Count) return null;
            var vm = RxValor.Match(toks[i + 1]);
            if (!vm.Success) return null;
            if (LerReais(vm.Groups[2].Value) is not { } p2) return null;
            // A leading minus sign in the box makes the value negative.
            return vm.Groups[1].Success ? -p2 : p2;
        }

        (string rotulo, decimal valor) Cds(string r) => (r, Cdr(r) ?? 0m);
    }

    internal static decimal? LerReais(string digitos)
    {
        // Thousand dots are removed before parsing with pt-BR, where the comma is the decimal
        // separator. Example: "1.234,56" becomes 1234.56; overflow returns null.
        if (!decimal.TryParse(digitos.Replace(".", ""), NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out var p)) return null;
        return p;
    }

    private static readonly Regex RxCabecalho = new(@"fatura de (\p{L}+) de (\d{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxFinal = new(@"cart[ãa]o final (\d{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxDia = new(@"^(\d{2}) (Jan|Fev|Mar|Abr|Mai|Jun|Jul|Ago|Set|Out|Nov|Dez)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Without a case-insensitive option, "R$" must be upper case; group 1 captures an optional
    /// leading minus.
    /// </summary>
    private static readonly Regex RxValor = new(@"^(-)?\s*R\$\s*(\d{1,3}(?:\.\d{3})*,\d{2})$", RegexOptions.Compiled);
    private static readonly Regex RxPeriodo = new(@"Per[íi]odo de compras:\s*(\d{2}/\d{2})\s*at[ée]\s*(\d{2}/\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxVencimento = new(@"Vencimento:\s*(\d{2}/\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
