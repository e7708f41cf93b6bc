using System.Globalization;
using System.Text.RegularExpressions;

namespace BRABELIX.Import.Avenue;

/// <summary>A nota de confirmação de cada operação que a Avenue envia, em inglês, com as colunas do boleto (Symbol, Action, Quantity, Price, Settle Date) e o detalhe de cada operação (Principal Amount, taxas, Net Amount). Do texto com as posições das palavras na página sai cada operação com o que ela custou e quando liquidou; dali saem as linhas de compra e venda, de corretagem, de taxas e de juros. Um cancelamento anula a operação original de outro arquivo e as duas ficam de fora.</summary>
public static class AvenueNotaPdf
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Uma data no formato americano, como "5/5/2026".</summary>
    private static readonly Regex RxDataUs = new(@"^(\d{1,2})/(\d{1,2})/(\d{4})$", RegexOptions.Compiled);

    /// <summary>As duas ordens que a Avenue envia, Buy e Sell, com as marcas de venda descoberta e cobertura.</summary>
    private static readonly Regex RxAcao = new(@"^(Buy|Sell)( Short| to Cover)?( Cancel)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Um número da linha da operação, como a quantidade e o preço, com vírgula de milhar e ponto decimal.</summary>
    private static readonly Regex RxNumero = new(@"^-?[\d,]*\.?\d+$", RegexOptions.Compiled);

    /// <summary>Um valor da tabela de detalhe, como "$0.56" ou "-$1,042.35", com o sinal antes do cifrão e com parêntese quando é desconto.</summary>
    private static readonly Regex RxValor = new(@"^(\()?\s*-?\$\s*([\d,]+\.\d{2})\s*(\))?$", RegexOptions.Compiled);

    /// <summary>A data da confirmação, por exemplo "Confirmation Date: 5/5/2026".</summary>
    private static readonly Regex RxConfirmacao = new(@"Confirmation Date\s*:\s*(\d{1,2}/\d{1,2}/\d{4})", RegexOptions.Compiled);

    private static readonly string[] Rotulos = ["Principal Amount", "Interest", "Commission or Equivalent", "Commission", "Transaction Fee", "Other Fees / Credits", "Net Amount"];

    /// <summary>A hora da ordem que pode vir logo depois da ação, como "9:31:05 AM".</summary>
    private static readonly Regex RxHora = new(@"^[0-9]{1,2}:[0-9]{2}:[0-9]{2} (AM|PM)$", RegexOptions.Compiled);

    /// <summary>Uma nota de confirmação traz o nome da Avenue Securities e as colunas do boleto, Symbol, Action e Settle Date.</summary>
    public static bool EhNota(IReadOnlyList<Pdf.LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Contem("AVENUE SECURITIES LLC")) && linhas.Any(EhCabecalho);

    private static bool EhCabecalho(Pdf.LinhaDeTexto l) =>
        l.Colunas.Any(c => c.Texto.Trim() == "Symbol") &&
        l.Colunas.Any(c => c.Texto.Trim() == "Action") &&
        l.Colunas.Any(c => c.Texto.Trim() == "Settle Date");

    /// <summary>Lê a nota de confirmação da Avenue; erros são adicionados à lista informada.</summary>
    public static NotaAvenue Ler(string nomeArquivo, IReadOnlyList<Pdf.LinhaDeTexto> linhas, List<string> erros)
    {
        string? confirmacao = null;
        foreach (var l in linhas)
        {
            if (RxConfirmacao.Match(l.Texto.Replace(" | ", " ")) is { Success: true } m) { confirmacao = DataUs(m.Groups[1].Value); break; }
        }

        var operacoes = new List<OperacaoNotaAvenue>();
        for (var i = 0; i < linhas.Count; i++)
        {
            var c = linhas[i].Colunas;
            var p = -1;
            // The action column is searched from index 2 because the first columns hold the symbol
            // and at least part of the company name; the line is kept only when at least four
            // columns follow the action (time or quantity, price, trade date, settle date).
            for (var k = 2; k < c.Count; k++)
                if (RxAcao.IsMatch(c[k].Texto.Trim())) { p = k; break; }
            if (p < 0 || c.Count < p + 5) continue;

            // An order time right after the action shifts quantity and price one column to the
            // right, so every later index adds this offset.
            var offset = p + 1 < c.Count && RxHora.IsMatch(c[p + 1].Texto.Trim()) ? 1 : 0;
            // Dates are taken in the order they appear after the action: the first is the trade
            // date and the second the settle date, which the operation record relies on.
            var datas = c.Skip(p + 1).Select(x => DataUs(x.Texto.Trim())).Where(x => x is not null).Cast<string>().ToList();
            var simbolo = c[0].Texto.Trim();
            if (datas.Count < 2)
            {
                // Uma data que não existe no calendário não é reconhecida e a operação ficaria de fora sem aviso; se a linha traz duas datas no formato e depois da ordem vem número, o erro nomeia o ativo e a página.
                if (c.Skip(p + 1).Where(x => RxDataUs.IsMatch(x.Texto.Trim())).Count() >= 2 && RxNumero.IsMatch(c[p + 1 + offset].Texto.Trim()))
                    erros.Add($"{nomeArquivo}: p.{linhas[i].Pagina + 1} a operação de {simbolo} traz uma data que não existe no calendário (ou está fora de 1900 a 2100)");
                continue;
            }
            if (datas.Count < 2 || p + 2 + offset >= c.Count || !RxNumero.IsMatch(c[p + 1 + offset].Texto.Trim()) || !RxNumero.IsMatch(c[p + 2 + offset].Texto.Trim())) continue;
            // A single-character column right before the action is a marker, not part of the
            // company name, so it is excluded from the name and kept apart.
            var marca = c[p - 1].Texto.Trim().Length == 1 ? c[p - 1].Texto.Trim() : "";
            var empresa = string.Join(" ", c.Skip(1).Take(p - (marca.Length > 0 ? 2 : 1)).Select(x => x.Texto.Trim()));
            var xTitulo = c[1].Item1;
            decimal? principal = null, juros = null, comissao = null, taxa = null, outras = null, liquido = null;
            // O detalhe da ordem vem nas linhas seguintes, até a próxima ordem ou o próximo cabeçalho; o que está na coluna do título completa o nome da empresa até aparecer o principal.
            var j = i + 1;
            for (; j < linhas.Count; j++)
            {
                var cc = linhas[j].Colunas;
                if (cc.Any(x => RxAcao.IsMatch(x.Texto.Trim())) || EhCabecalho(linhas[j])) break;
                // Only texts within 12 units of the x position of the company column count as name
                // continuation, and label words are excluded so they never join the name.
                var valores = cc.Where(x => Math.Abs(x.Item1 - xTitulo) <= 12 && !Rotulos.Contains(x.Texto.Trim())).Select(x => x.Texto.Trim()).ToList();
                // The name grows only until the principal is read; columns aligned with it after
                // that belong to the detail table.
                if (valores.Count > 0 && principal is null) empresa = $"{empresa} {string.Join(" ", valores)}".Trim();
                if (cc.Select(x => x.Texto.Trim()).FirstOrDefault(t => Rotulos.Contains(t)) is { } rotulo)
                {
                    // The amount is always the last column of a label line; a missing or
                    // unreadable amount leaves principal or net null and drops the trade with an
                    // error, while fees and interest fall back to zero.
                    var valor = cc.Count > 0 ? Valor(cc[^1].Texto) : null;
                    switch (rotulo)
                    {
                        case "Principal Amount": principal = valor; break;
                        case "Interest": juros = valor ?? 0; break;
                        // Both the longer and the shorter commission label feed the same field.
                        // The longer one precedes it in the label list, so a line carrying it
                        // matches that entry first.
                        case "Commission or Equivalent":
                        case "Commission": comissao = valor ?? 0; break;
                        case "Transaction Fee": taxa = valor ?? 0; break;
                        case "Other Fees / Credits": outras = valor ?? 0; break;
                        case "Net Amount": liquido = valor; break;
                    }
                    // Net Amount closes the detail, so later lines are scanned as new trades.
                    if (rotulo == "Net Amount") break;
                }
            }
            var quantidade = Num(c[p + 1 + offset].Texto);
            var preco = Num(c[p + 2 + offset].Texto);
            if (principal is null || liquido is null || quantidade is null || preco is null) { erros.Add($"{nomeArquivo}: p.{linhas[i].Pagina + 1} a operação de {simbolo} não traz quantidade, preço, principal ou líquido legíveis"); continue; }

            var aberta = c[p].Texto.Trim();
            var operacao = new OperacaoNotaAvenue(simbolo, AvenueCsv.Ticker(simbolo), empresa, marca, aberta, Math.Abs(quantidade.Value), preco.Value, datas[0], datas[1], principal.Value, juros ?? 0, comissao ?? 0, taxa ?? 0, outras ?? 0, liquido.Value, nomeArquivo, operacoes.Count);

            // A trade whose amounts do not add up is still kept; the error only asks for a manual
            // check.
            if (!operacao.Confere) erros.Add($"{nomeArquivo}: a operação de {operacao.Ticker} de {BRABELIX.Vocabulario.DataDoDominio.ParaTela(operacao.PregaoIso)} não fecha (principal mais taxas diferente do líquido)");
            operacoes.Add(operacao);
            // The loop's own increment brings i back to j, the line that ended the detail; it may
            // hold the next order.
            i = j - 1; // A próxima operação é procurada a partir de onde o detalhe desta terminou.
        }

        if (operacoes.Count == 0) erros.Add($"{nomeArquivo}: nenhuma operação reconhecida na nota da Avenue");
        return new NotaAvenue(nomeArquivo, confirmacao, operacoes);
    }

    private static string? DataUs(string t)
    {
        var m = RxDataUs.Match(t);
        return m.Success ? Import.Pdf.LeituraDoPdf.DataIso(m.Groups[3].Value, m.Groups[1].Value, m.Groups[2].Value) : null;
    }

    private static decimal? Num(string t) => Import.Pdf.LeituraDoPdf.Invariante(t.Trim().Replace(",", ""));

    /// <summary>Um valor do detalhe da ordem, negativo com o sinal antes do cifrão ou com parêntese quando é desconto.</summary>
    private static decimal? Valor(string t)
    {
        var m = RxValor.Match(t.Trim());
        if (!m.Success) return null;
        if (Import.Pdf.LeituraDoPdf.Invariante(m.Groups[2].Value.Replace(",", "")) is not { } v) return null;
        // Parentheses or a leading minus make the amount negative, so "(\$1.00)" and "-\$1.00"
        // both give -1.00.
        return m.Groups[1].Success || m.Groups[3].Success || t.TrimStart().StartsWith("-", StringComparison.Ordinal) ? -v : v;
    }

    /// <summary>As operações viram linhas: a compra ou venda em dólar, a corretagem, as taxas e os juros de cada uma. Um cancelamento e a operação original que ele anula ficam de fora.</summary>
    public static IReadOnlyList<LinhaAvenue> ParaLinhas(IReadOnlyList<NotaAvenue> notas, List<string> erros)
    {
        var todas = notas.SelectMany(n => n.Operacoes).ToList();
        var anuladas = new HashSet<OperacaoNotaAvenue>(ReferenceEqualityComparer.Instance);
        // A cancellation always stays out. It removes at most one original, and only from another
        // file, that matches side, symbol, quantity, price, trade date and settle date; an
        // original already taken by an earlier cancellation is not reused, so two identical
        // cancellations need two originals.
        foreach (var cancel in todas.Where(o => o.EhCancelamento))
        {
            anuladas.Add(cancel);
            var original = todas.FirstOrDefault(o => !o.EhCancelamento && !anuladas.Contains(o) && o.Arquivo != cancel.Arquivo && o.EhCompra == cancel.EhCompra && o.Simbolo == cancel.Simbolo && o.Quantidade == cancel.Quantidade && o.PrecoUsd == cancel.PrecoUsd && o.PregaoIso == cancel.PregaoIso && o.LiquidacaoIso == cancel.LiquidacaoIso);
            if (original is not null) anuladas.Add(original);
            else erros.Add($"{cancel.Arquivo}: a nota cancela a {(cancel.EhCompra ? "compra" : "venda")} de {cancel.Ticker} do pregão de {BRABELIX.Vocabulario.DataDoDominio.ParaTela(cancel.PregaoIso)}, que não está entre os arquivos lidos; o cancelamento ficou de fora, confira se a operação original já entrou");
        }

        var linhas = new List<LinhaAvenue>();
        var seq = 0;
        foreach (var o in todas.Where(o => !anuladas.Contains(o)))
        {
            var moeda = o.EhCompra ? TipoAvenue.Compra : TipoAvenue.Venda;
            var acao = $"{(o.EhCompra ? "Compra" : "Venda")} de {o.Quantidade.ToString("0.########", Br)} {o.Ticker} a $ {o.PrecoUsd.ToString("N2", Br)} cada";
            // The principal's sign is flipped so it reads as cash: a positive principal on a buy
            // becomes an outflow. The running seq gives each line a stable position before the
            // canonical ids are built.
            linhas.Add(new LinhaAvenue(o.PregaoIso, o.LiquidacaoIso, acao, -o.Principal, 0m, moeda, o.Ticker, o.Quantidade, o.PrecoUsd, o.EhFundo, "", o.Arquivo, seq++));
            if (o.Comissao != 0) linhas.Add(new LinhaAvenue(o.PregaoIso, o.LiquidacaoIso, $"Cobrança de taxa de corretagem de {o.Ticker}", -o.Comissao, 0m, TipoAvenue.Corretagem, o.Ticker, null, null, o.EhFundo, "", o.Arquivo, seq++));
            // Transaction fee and other fees are merged into one brokerage line and skipped when
            // their sum is zero, for example 0.02 + -0.02.
            if (o.TaxaDeTransacao + o.OutrasTaxas is var taxas and not 0)
                linhas.Add(new LinhaAvenue(o.PregaoIso, o.LiquidacaoIso, $"Taxas da operação de {o.Ticker}", -taxas, 0m, TipoAvenue.Corretagem, o.Ticker, null, null, o.EhFundo, "", o.Arquivo, seq++));
            if (o.Juros != 0) linhas.Add(new LinhaAvenue(o.PregaoIso, o.LiquidacaoIso, $"Juros da operação de {o.Ticker}", -o.Juros, 0m, TipoAvenue.Outro, o.Ticker, null, null, o.EhFundo, "", o.Arquivo, seq++));
        }
        return AvenueCsv.ComIdsCanonicos(linhas);
    }
}
