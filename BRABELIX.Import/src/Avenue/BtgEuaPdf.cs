/*
 * Recognizes BTG Pactual US Capital PDFs by marker text and turns them into LinhaAvenue entries.
 * LinhasDaNota works from confirmations already parsed into NotaAvenue operations. Ler parses the
 * statement's text lines itself, flattening each line into a string and matching it against the
 * regexes below. Both number entries with a running sequence and hash a key plus how often that
 * key has been seen, so repeated identical movements get distinct, reproducible ids.
 */
namespace BRABELIX.Import.Avenue;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BRABELIX.Import.Pdf;

/// <summary>Nota e extrato mensal da avenue, no PDF.</summary>
public static partial class BtgEuaPdf
{
    public static bool EhExtrato(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Texto.Contains("BTG Pactual US Capital", StringComparison.Ordinal))
        && linhas.Any(l => l.Texto.Contains("Account Statement", StringComparison.Ordinal));

    /// <summary>
    /// Confirmation counts only when no Account Statement text appears, so a statement that
    /// mentions Confirmation is never taken as a note.
    /// </summary>
    public static bool EhNota(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Texto.Contains("BTG Pactual US Capital", StringComparison.Ordinal))
        && linhas.Any(l => l.Texto.Contains("Confirmation", StringComparison.Ordinal))
        && !linhas.Any(l => l.Texto.Contains("Account Statement", StringComparison.Ordinal));

    /// <summary>Uma linha de avenue por operação da nota, sem as canceladas.</summary>
    public static IReadOnlyList<LinhaAvenue> LinhasDaNota(IReadOnlyList<NotaAvenue> notas)
    {
        var linhas = new List<LinhaAvenue>();
        var repeticoes = new Dictionary<string, int>(StringComparer.Ordinal);
        var sequencial = 0;
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        // Sorting by trade date, then file, then order fixes the sequence numbers and occurrence
        // counts, so rereading the same notes yields the same ids.
        foreach (var o in notas.SelectMany(n => n.Operacoes).Where(o => !o.EhCancelamento)
            .OrderBy(o => o.PregaoIso, StringComparer.Ordinal).ThenBy(o => o.Arquivo, StringComparer.Ordinal).ThenBy(o => o.Ordem))
        {
            var tipo = o.EhCompra ? "BUY" : "SELL";
            // The note's net amount enters the line with its sign reversed, e.g. 1855.00 becomes
            // -1855.00.
            var liquido = -o.Liquido;
            var basica = o.PregaoIso + "|" + tipo + "|" + o.Ticker + "|" + o.Quantidade.ToString(CultureInfo.InvariantCulture) + "|" + liquido.ToString(CultureInfo.InvariantCulture);
            // Counts identical keys, so two same-day buys of 10 AAPL for the same amount are
            // hashed with counts 1 and 2 and get different ids, each the first 16 lowercase hex
            // digits after btgeua:.
            repeticoes[basica] = repeticoes.TryGetValue(basica, out var n) ? n + 1 : 1;
            var orig = "btgeua:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basica + "|" + repeticoes[basica]))).ToLowerInvariant()[..16];
            var historico = (o.EhCompra ? "Compra" : "Venda") + " de " + o.Quantidade.ToString("0.########", pt) + " " + o.Ticker + " a $ " + o.PrecoUsd.ToString("0.####", pt) + " cada";
            linhas.Add(new LinhaAvenue(o.PregaoIso, o.LiquidacaoIso, historico, liquido, 0m, o.EhCompra ? TipoAvenue.Compra : TipoAvenue.Venda, o.Ticker, o.Quantidade, o.PrecoUsd, o.Ticker.EndsWith(".LN", StringComparison.Ordinal), orig, o.Arquivo, sequencial++));
        }
        return linhas;
    }

    /// <summary>
    /// Statement row: trade date and settlement date as MM/DD/YYYY, then USD, an uppercase activity
    /// code, a description, and a final amount that may be wrapped in parentheses.
    /// </summary>
    [GeneratedRegex(@"^(\d\d/\d\d/\d{4}) (\d\d/\d\d/\d{4}) USD ([A-Z]+) (.+?) (\(?[\d,]+\.\d\d\)?)$")]
    private static partial Regex RxLinha();
    /// <summary>
    /// Matches quantity and price at the end of a description: 'AAPL APPLE INC 10 185.50' gives 10
    /// and 185.50, and the quantity may carry a minus sign.
    /// </summary>
    [GeneratedRegex(@" (-?[\d,]*\.?\d+) ([\d,]*\.?\d+)$")]
    private static partial Regex RxQtdPreco();
    /// <summary>
    /// Group 1 holds only the digits, so parentheses around these totals are dropped and the amount
    /// is read as positive.
    /// </summary>
    [GeneratedRegex(@"\$?\(?\$?([\d,]+\.\d\d)\)?")]
    private static partial Regex RxValor();

    private static string Plano(LinhaDeTexto l) => string.Join(" ", l.Colunas.Select(c => c.Texto.Trim()).Where(t => t.Length > 0));

    /// <summary>
    /// Splits MM/DD/YYYY and hands year, month and day to DataIso; a string without exactly three
    /// parts gives null.
    /// </summary>
    private static string? Iso(string mmddaaaa)
    {
        var p = mmddaaaa.Split('/');
        return p.Length == 3 ? LeituraDoPdf.DataIso(p[2], p[0], p[1]) : null;
    }

    /// <summary>
    /// Removes thousands commas and dollar signs before invariant parsing, so '1,855.00' reads as
    /// 1855.00.
    /// </summary>
    private static decimal? Num(string t) => LeituraDoPdf.Invariante(t.Replace(",", "").Replace("$", ""));

    private static decimal? Valor(string t)
    {
        // Parentheses mark a negative amount: '(1,855.00)' becomes -1855.00, while '$320.10' stays
        // 320.10.
        var neg = t.Contains('(');
        var v = Num(t.Trim('(', ')', '$'));
        return v is null ? null : neg ? -v : v;
    }

    /// <summary>As linhas do extrato e o saldo em caixa (o valor inicial da conta menos os grupos de ativos), quando não é negativo.</summary>
    public static (IReadOnlyList<LinhaAvenue> Linhas, decimal? SaldoFinal) Ler(string nomeArquivo, IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        var resposta = new List<LinhaAvenue>();
        var sequencial = 0;
        var repeticoes = new Dictionary<string, int>(StringComparer.Ordinal);
        decimal? inicioMes = null;
        decimal somaGrupos = 0m;
        foreach (var linha in linhas)
        {
            var t = Plano(linha);
            // Only the first Beginning Account Value line sets the opening value; later ones fall
            // through to the row checks.
            if (inicioMes is null && t.StartsWith("Beginning Account Value", StringComparison.Ordinal))
            {
                var mValor = RxValor().Match(t);
                if (mValor.Success) inicioMes = Num(mValor.Groups[1].Value);
                continue;
            }
            // Asset-group total lines are summed for the cash balance and never parsed as
            // movements; the trailing space keeps a bare heading from matching.
            if (new[] { "Equities", "Options", "Fixed Income", "Mutual Funds", "Other Assets" }.Any(g => t.StartsWith(g + " ", StringComparison.Ordinal)))
            {
                var mValorGrupo = RxValor().Match(t);
                if (mValorGrupo.Success) somaGrupos += Num(mValorGrupo.Groups[1].Value) ?? 0m;
                continue;
            }

            var m = RxLinha().Match(t);
            if (!m.Success) continue;
            var trade = Iso(m.Groups[1].Value);
            var tipo = m.Groups[3].Value;
            var descricao = m.Groups[4].Value;
            var valor = m.Groups[5].Value;
            var ticker = descricao.Split(' ', 2)[0].Trim().ToUpperInvariant();
            // Buy and sell rows for DWBDS are skipped without an error; its other activity codes
            // still go through.
            if (ticker == "DWBDS" && tipo is "BUY" or "SELL") continue;
            var liquidacao = Iso(m.Groups[2].Value);
            if (trade is null || liquidacao is null) { erros.Add($"{nomeArquivo}: «{t}»: a data não existe no calendário (ou está fora de 1900 a 2100); a linha ficou de fora"); continue; }
            var liquido = Valor(valor);
            if (liquido is null) { erros.Add($"{nomeArquivo}: «{t}»: valor ilegível; a linha ficou de fora"); continue; }

            decimal? qtd = null, preco = null;
            var mq = RxQtdPreco().Match(descricao);
            if (mq.Success)
            {
                // The quantity is stored as its absolute value, so a sell shown as -5 yields 5.
                qtd = Num(mq.Groups[1].Value) is { } qtdRaw ? Math.Abs(qtdRaw) : null;
                preco = Num(mq.Groups[2].Value);
                descricao = descricao[..mq.Index];
            }

            TipoAvenue tipoAvenue;
            string? tickerAvenue = ticker;
            string historico;
            switch (tipo)
            {
                case "BUY":
                    // A trade needs a positive quantity and a price; otherwise the row is reported
                    // and left out.
                    if (qtd is not > 0 || preco is null) { erros.Add($"{nomeArquivo}: «{t}»: compra sem quantidade ou preço legível"); continue; }
                    tipoAvenue = TipoAvenue.Compra; historico = "Compra de " + qtd.Value.ToString("0.########", CultureInfo.GetCultureInfo("pt-BR")) + " " + ticker + " a $ " + preco.Value.ToString("0.####", CultureInfo.GetCultureInfo("pt-BR")) + " cada"; break;
                case "SELL":
                    if (qtd is not > 0 || preco is null) { erros.Add($"{nomeArquivo}: «{t}»: venda sem quantidade ou preço legível"); continue; }
                    tipoAvenue = TipoAvenue.Venda; historico = "Venda de " + qtd.Value.ToString("0.########", CultureInfo.GetCultureInfo("pt-BR")) + " " + ticker + " a $ " + preco.Value.ToString("0.####", CultureInfo.GetCultureInfo("pt-BR")) + " cada"; break;
                case "CDEP":
                    // Cash transfers carry no ticker, quantity or price, even when the description
                    // ends in numbers.
                    tipoAvenue = TipoAvenue.CambioEntrada; tickerAvenue = null; historico = "Depósito na conta (envio do Brasil)"; qtd = null; preco = null; break;
                case "CSD":
                    tipoAvenue = TipoAvenue.CambioSaida; tickerAvenue = null; historico = "Retirada da conta (envio ao Brasil)"; qtd = null; preco = null; break;
                case "DIV":
                    tipoAvenue = TipoAvenue.Dividendo; historico = "Dividendos de " + ticker; qtd = null; preco = null; break;
                case "DIVNRA":
                    tipoAvenue = TipoAvenue.Imposto; historico = "Imposto sobre dividendo de " + ticker + " (retido na fonte)"; qtd = null; preco = null; break;
                case "INTBD":
                    // Zero interest rows are dropped without an error; any other interest row has
                    // no ticker.
                    if (liquido == 0) continue; tipoAvenue = TipoAvenue.Outro; tickerAvenue = null; historico = "Juros da conta remunerada"; qtd = null; preco = null; break;
                default: erros.Add($"{nomeArquivo}: «{t}»: movimento «{tipo}» que o BRABELIX ainda não conhece — lance à mão"); continue;
            }
            var basica = trade + "|" + tipo + "|" + ticker + "|" + qtd?.ToString(CultureInfo.InvariantCulture) + "|" + liquido.Value.ToString(CultureInfo.InvariantCulture);
            repeticoes[basica] = repeticoes.TryGetValue(basica, out var n) ? n + 1 : 1;
            var orig = "btgeua:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basica + "|" + repeticoes[basica]))).ToLowerInvariant()[..16];
            resposta.Add(new LinhaAvenue(trade, liquidacao, historico, liquido.Value, 0m, tipoAvenue, tickerAvenue, qtd, preco, ticker.EndsWith(".LN", StringComparison.Ordinal), orig, nomeArquivo, sequencial++));
        }
        // Cash is the opening value minus the asset groups: 10,000.00 with groups of 8,500.00
        // gives 1,500.00; with no opening value or a negative result it is null.
        return (resposta, inicioMes is { } im && im - somaGrupos >= 0m ? im - somaGrupos : null);
    }
}
