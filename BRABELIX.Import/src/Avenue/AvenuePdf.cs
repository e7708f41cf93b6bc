/*
 * Turns the text lines of two Avenue PDF reports into records: the monthly Conta Investimento
 * statement and the annual position report. The detector methods choose which reader to run.
 * LerExtratoMensal finds activity rows by their type, date and dollar columns, and picks the sign
 * from the DEBIT/CREDIT header positions or, failing that, from the description. It then sorts the
 * rows and builds a running cash balance from the opening balance. LerRelatorioAnual reads the
 * year and cash balance, then each asset row with its nearby lines. Both readers append readable
 * problems to the caller's error list instead of throwing.
 */
using System.Text.RegularExpressions;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Avenue;

/// <summary>
/// Os PDFs da corretora Avenue: o extrato mensal da Conta Investimento e o Relatório Anual de
/// Encerramento de Posição.
///
/// O extrato lista cada movimento numa linha com o tipo, a data e o valor em dólar. O caixa é
/// acumulado desde o saldo de abertura, quando o extrato o traz, ou desde zero.
/// </summary>
public static class AvenuePdf
{
    /// <summary>
    /// pt-BR culture, used only to format the quantity and price in comment text.
    /// </summary>
    static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    static readonly Regex RxData = new(@"^\d{2}/\d{2}/\d{4}$", RegexOptions.Compiled);
    static readonly Regex RxUsd = new(@"^-?\$\s?(-?[\d,]+\.\d{2})$", RegexOptions.Compiled);
    static readonly Regex RxNumero = new(@"^-?[\d,]*\.?\d+$", RegexOptions.Compiled);
    static readonly Regex RxCodigo = new(@"^\d{2}-\d{2}$", RegexOptions.Compiled);
    static readonly Regex RxAno =
        new(@"Ano-Calend[áa]rio\s+(\d{4})", RegexOptions.Compiled);
    static readonly Regex RxSaldoCaixa =
        new(@"SALDO DE US\$\s*([\d.,]+)\s+NA CORRETORA", RegexOptions.Compiled);
    static readonly Regex RxResultado = new(
        @"Rendimento ou perda:\s*(-?)R\$\s*([\d.,]+)\s*/\s*Imposto pago no exterior:\s*(-?)R\$\s*([\d.,]+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Accepted values for the second column of an asset row in the annual report.
    /// </summary>
    static readonly HashSet<string> TiposDeAtivo = new(StringComparer.Ordinal)
    {
        "STOCK", "ETF", "FUND", "BOND", "ADR", "REIT", "CRYPTO",
    };

    /// <summary>
    /// First-column values that mark an activity row in the statement. They also stop a following
    /// row from being taken as a description line.
    /// </summary>
    static readonly HashSet<string> TiposDeLinha = new(StringComparer.Ordinal)
    {
        "BOUGHT", "SOLD", "DIVIDEND", "JOURNAL", "FEE", "MISC", "INTEREST", "TAX",
    };

    /// <summary>É o extrato da Conta Investimento da Avenue?</summary>
    public static bool EhExtratoMensal(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Contem("AVENUE ACCOUNT NUMBER") || l.Contem("ACCOUNT ACTIVITY"));

    /// <summary>
    /// É o Relatório Anual de Encerramento de Posição da Conta Investimento? Exige o
    /// «Ano-Calendário» e uma marca do relatório: a aplicação financeira, um ativo STOCK ou o
    /// nome da corretora.
    /// </summary>
    public static bool EhRelatorioAnual(IReadOnlyList<LinhaDeTexto> linhas)
        => linhas.Any(l => RxAno.IsMatch(l.Texto)) &&
           linhas.Any(l => l.Contem("Aplicação Financeira =>")
                        || l.Colunas.Any(c => c.Item2 == "STOCK")
                        || l.Texto.Contains("AVENUE", StringComparison.OrdinalIgnoreCase));

    /// <summary>Lê o extrato e acumula o caixa em dólar de linha em linha.</summary>
    public static (IReadOnlyList<LinhaAvenue> Linhas, decimal? SaldoAbertura)
        LerExtratoMensal(string nomeArquivo,
                         IReadOnlyList<LinhaDeTexto> linhas,
                         List<string> erros)
    {
        // Set only by the first matching «Total Cash & Cash Equivalents» row. It stays null when
        // no such row is found, and the balance then starts at zero.
        decimal? saldoAbertura = null;
        // X positions of the CREDIT and DEBIT headers from the last header row seen. They decide
        // the sign of every later row.
        double? xEntrada = null;
        double? xSaida = null;
        var orig = new List<LinhaAvenue>();
        // Reading sequence of the rows. It breaks ties between rows with the same date when they
        // are sorted.
        var ordem = 0;

        for (var i = 0; i < linhas.Count; i++)
        {
            var linha = linhas[i];
            var cs = linha.Colunas;

            // O primeiro «Total Cash & Cash Equivalents» é o saldo de abertura do caixa.
            if (cs.Count >= 3 && cs[0].Item2.StartsWith("Total Cash & Cash Equivalents", StringComparison.Ordinal)
                && saldoAbertura == null && Usd(cs[1].Item2) is { } abertura)
                saldoAbertura = abertura;

            // A header row only records where the money columns sit and contributes no movement.
            if (cs.Count >= 2 && cs.Any(x => x.Item2 == "DEBIT") && cs.Any(x => x.Item2 == "CREDIT"))
            {
                xSaida = cs.First(x => x.Item2 == "DEBIT").Item1;
                xEntrada = cs.First(x => x.Item2 == "CREDIT").Item1;
                continue;
            }

            // An activity row needs at least four columns, a known line type first and a
            // dd/mm/yyyy date second. All other rows are skipped.
            if (cs.Count < 4 || !TiposDeLinha.Contains(cs[0].Item2) || !RxData.IsMatch(cs[1].Item2))
                continue;

            // The amount is always the last column. Its X position is kept so it can be matched
            // against the header columns.
            var (x, txt) = cs[^1];
            var valor = Usd(txt);
            if (valor is null) { erros.Add($"{nomeArquivo}: p.{linha.Pagina + 1} «{linha.Texto}»: valor ilegível"); continue; }
            var dataMov = DataIso(cs[1].Item2);
            if (dataMov is null) { erros.Add($"{nomeArquivo}: p.{linha.Pagina + 1} «{linha.Texto}»: a data não existe no calendário (ou está fora de 1900 a 2100)"); continue; }

            // Example: with CREDIT at x=500 and DEBIT at x=440, an amount at x=510 is nearer
            // CREDIT and counts as an inflow. Before any header row is seen, the type and fourth
            // column decide instead.
            var credito = xEntrada is { } e && xSaida is { } s
                ? Math.Abs(x - e) < Math.Abs(x - s)   // o valor pousa mais perto da coluna em que entra
                : CreditoPelaDescricao(cs[0].Item2, cs[3].Item2);
            // A credit keeps the sign it was read with. A debit is forced negative whatever sign
            // was printed.
            var assinado = credito ? valor.Value : -Math.Abs(valor.Value);

            // The next line counts as this row's description only if it is on the same page, 0 to
            // 14 units lower, and does not start another activity row or a «Total» line. Otherwise
            // the description is empty.
            var desc = i + 1 < linhas.Count && linhas[i + 1].Pagina == linha.Pagina &&
                       (linha.Y - linhas[i + 1].Y) is > 0 and <= 14 &&
                       linhas[i + 1].Colunas.Count >= 1 &&
                       !TiposDeLinha.Contains(linhas[i + 1].Colunas[0].Item2) &&
                       !linhas[i + 1].Colunas[0].Item2.StartsWith("Total", StringComparison.Ordinal)
                ? string.Join(" ", linhas[i + 1].Colunas.Select(c => c.Item2))
                : "";

            // Quando a linha de baixo é só «Dividendos», a descrição vem na linha seguinte.
            var sub = cs[3].Item2;
            // When this matches, «Dividendos» is appended to the fourth-column text, and the line
            // two below, if it is within 14 units of the first, becomes the description.
            if (desc.Trim().Equals("Dividendos", StringComparison.OrdinalIgnoreCase) &&
                i + 2 < linhas.Count && linhas[i + 2].Pagina == linha.Pagina &&
                (linhas[i + 1].Y - linhas[i + 2].Y) is > 0 and <= 14 &&
                linhas[i + 2].Colunas.Count >= 1 && !TiposDeLinha.Contains(linhas[i + 2].Colunas[0].Item2))
            {
                sub += " " + desc.Trim();
                desc = string.Join(" ", linhas[i + 2].Colunas.Select(c => c.Item2));
            }

            // Quantity and price are read only when there are six or more columns and the
            // third-last and second-last columns look numeric. Otherwise both stay null.
            decimal? quant = null, preco = null;
            if (cs.Count >= 6 && RxNumero.IsMatch(cs[^3].Item2) && RxNumero.IsMatch(cs[^2].Item2))
            {
                quant = Num(cs[^3].Item2);
                preco = Num(cs[^2].Item2);
                // A row whose quantity or price fails to parse is reported and dropped entirely,
                // not kept without them.
                if (quant is null || preco is null) { erros.Add($"{nomeArquivo}: p.{linha.Pagina + 1} «{linha.Texto}»: quantidade ou preço ilegível"); continue; }
            }

            // Classificar receives the fourth-column text in its desc parameter and the
            // description text in its sub parameter, in that order.
            var (tipo, ticker, intl, eventual) = Classificar(cs[0].Item2, sub, desc, quant, preco);
            // The movement date fills both date fields. The balance is left at 0 here and filled
            // after sorting.
            orig.Add(new LinhaAvenue(dataMov, dataMov, eventual, assinado, 0m, tipo, ticker,
                quant, preco, intl, "", nomeArquivo, ordem++));
        }

        // Sorting uses the ISO text ordinally, which is chronological for yyyy-mm-dd. Ties keep
        // their reading order through Ordem.
        var vindas = orig
            .OrderBy(x => x.DataIso, StringComparer.Ordinal)
            .ThenBy(x => x.Ordem).ToList();

        // Example: opening 100.00, then +50.00 and −30.00 gives balances of 150.00 and 120.00.
        var saldo = saldoAbertura ?? 0m;
        var final = new List<LinhaAvenue>();
        foreach (var l in vindas)
        {
            saldo += l.ValorUsd;
            final.Add(l with { SaldoUsd = saldo });
        }
        return (AvenueCsv.ComIdsCanonicos(final), saldoAbertura);
    }

    /// <summary>
    /// Fallback sign rule, used only before any DEBIT/CREDIT header has been found. SOLD and
    /// unknown types count as inflows, and BOUGHT and FEE as outflows.
    /// </summary>
    static bool CreditoPelaDescricao(string tipo, string desc) => tipo switch
    {
        "SOLD" => true,
        "BOUGHT" or "FEE" => false,
        // Retenção de imposto no dividendo sai do caixa
        "DIVIDEND" => !desc.StartsWith("Retenção", StringComparison.OrdinalIgnoreCase),
        // O câmbio EUA-BR sai do caixa
        "JOURNAL" => !desc.Contains("EUA-BR", StringComparison.OrdinalIgnoreCase),
        _ => true,
    };

    /// <summary>
    /// Maps a statement row to its kind, ticker, international flag and a comment. The first
    /// matching arm wins, so the DIVIDEND and JOURNAL guards must stay above their general arms.
    /// </summary>
    static (TipoAvenue Tipo, string? Ticker, bool Intl, string Comentario) Classificar(
        string tipoLinha, string desc, string sub, decimal? qtd, decimal? preco)
    {
        // The international flag only survives for purchases, sales and fees. Every other arm
        // returns false.
        var intl = desc.Contains("UCITS", StringComparison.OrdinalIgnoreCase) ||
                   sub.Contains(".XLON", StringComparison.OrdinalIgnoreCase) ||
                   sub.Contains(".GB", StringComparison.OrdinalIgnoreCase);
        // A ticker is derived only from a single word with no spaces. Multi-word text gives no
        // ticker.
        var ticker = sub.Length > 0 && !sub.Contains(' ') ? AvenueCsv.Ticker(sub) : null;

        return tipoLinha switch
        {
            "BOUGHT" => (TipoAvenue.Compra, ticker, intl, $"Compra de {Q(qtd)} {ticker} a $ {P(preco)} cada"),
            "SOLD" => (TipoAvenue.Venda, ticker, intl, $"Venda de {Q(qtd)} {ticker} a $ {P(preco)} cada"),
            "DIVIDEND" when desc.StartsWith("Retenção", StringComparison.OrdinalIgnoreCase) =>
                (TipoAvenue.Imposto, ticker, false, $"Imposto sobre dividendo de {ticker}"),
            "DIVIDEND" =>
                (desc.StartsWith("Estorno", StringComparison.OrdinalIgnoreCase)
                    ? TipoAvenue.EstornoImposto : TipoAvenue.Dividendo,
                 ticker, false,
                 desc.StartsWith("Estorno", StringComparison.OrdinalIgnoreCase)
                    ? $"Estorno de imposto sobre dividendo de {ticker}"
                    : $"Dividendos de {ticker}"),
            "FEE" => (TipoAvenue.Corretagem, ticker, intl, ticker is null ? desc : "Cobrança de taxa de corretagem de " + ticker),
            "JOURNAL" when desc.Contains("Câmbio", StringComparison.OrdinalIgnoreCase) ||
                           desc.Contains("Cambio", StringComparison.OrdinalIgnoreCase) =>
                sub.Contains("EUA-BR", StringComparison.OrdinalIgnoreCase) ||
                desc.Contains("EUA-BR", StringComparison.OrdinalIgnoreCase)
                    ? (TipoAvenue.CambioSaida, null, false, "Câmbio de dólar para real")
                    : (TipoAvenue.CambioEntrada, null, false, "Câmbio de real para dólar"),
            "MISC" when desc.Contains("Marketing", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("Promoção", StringComparison.OrdinalIgnoreCase) =>
                (TipoAvenue.Promocao, null, false, "Promoção Avenue"),
            "JOURNAL" or "MISC" => (TipoAvenue.Outro, null, false, (desc + " " + sub).Trim()),
            _ => (TipoAvenue.Outro, ticker, false, (desc + " " + sub).Trim()),
        };
    }

    /// <summary>
    /// Q prints up to eight decimals and P prints two, both with pt-BR separators, so 1234.5
    /// becomes «1.234,50» in P. A missing value prints «?».
    /// </summary>
    static string Q(decimal? q) => q?.ToString("0.########", Br) ?? "?";
    static string P(decimal? p) => p?.ToString("N2", Br) ?? "?";

    /// <summary>Lê o ano, o saldo de caixa em dólar e cada ativo da posição em 31/12.</summary>
    public static PosicaoAnualAvenue LerRelatorioAnual(string nomeArquivo,
        IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        // Zero means no year has been found yet. Only the first valid match is kept.
        var ano = 0;
        decimal? saldoCaixa = null;
        var ativos = new List<AtivoAnualAvenue>();

        foreach (var l in linhas)
        {
            // The year only counts if LeituraDoPdf.Ano accepts it. Otherwise the search keeps
            // going.
            if (ano == 0 && RxAno.Match(l.Texto) is { Success: true } mAno &&
                LeituraDoPdf.Ano(mAno.Groups[1].Value) is var anoLido && anoLido is not null)
                ano = anoLido.Value;
            // The « | » separators are replaced so the pattern, which expects plain whitespace,
            // can match across columns.
            if (saldoCaixa is null && RxSaldoCaixa.Match(l.Texto.Replace(" | ", " ")) is { Success: true } mSaldo)
                saldoCaixa = Usd("$ " + mSaldo.Groups[1].Value);
        }
        // A missing year is reported, but parsing goes on and the position is returned with year
        // 0.
        if (ano == 0)
            erros.Add(nomeArquivo + ": não achei «Ano-Calendário» com um ano entre 1900 e 2100 — é o relatório anual da Avenue?");

        for (var i = 0; i < linhas.Count; i++)
        {
            var cs = linhas[i].Colunas;
            // Asset rows need at least five columns, a two-digit, dash, two-digit code first and a
            // known asset type second.
            if (cs.Count < 5 || !RxCodigo.IsMatch(cs[0].Item2) || !TiposDeAtivo.Contains(cs[1].Item2))
                continue;

            // A linha traz código, tipo e nome, seguidos da quantidade e dos valores em dólar e
            // em real; as linhas vizinhas na mesma altura entram na busca do câmbio.
            var todas = new List<(double X, string Texto)>(cs);
            // Only the lines directly above and below, on the same page and within 8 units
            // vertically, are added. They are used solely for the exchange-rate search.
            for (var d = i - 1; d <= i + 1; d++)
                if (d != i && d >= 0 && d < linhas.Count && linhas[d].Pagina == linhas[i].Pagina &&
                    Math.Abs(linhas[d].Y - linhas[i].Y) <= 8)
                    todas.AddRange(linhas[d].Colunas);

            var nome = cs[2].Item2.Trim();
            decimal? quant = null, precoUsd = null, precoBrl = null, venda = null;
            var isin = new List<string>();
            var erroNumero = false;
            // Columns are scanned from the fourth. The first integer or comma-decimal is the
            // quantity. A «$» value is the dollar cost, where a later one overwrites an earlier
            // one. Any other text before the quantity is collected as the ISIN text.
            for (var c = 3; c < cs.Count; c++)
            {
                var t = cs[c].Item2;
                if (quant is null && Regex.IsMatch(t, @"^\d+(,\d+)?$"))
                {
                    quant = LeituraDoPdf.Br(t);
                    erroNumero |= quant is null;
                }
                else if (t.StartsWith("$", StringComparison.Ordinal))
                    precoUsd = Usd(t);
                else if (t.StartsWith("R$", StringComparison.Ordinal))
                {
                    var v = t[2..].Trim();
                    // A bare «R$» with no number is skipped without raising an error.
                    if (v.Length == 0)
                        continue;
                    var brl = LeituraDoPdf.Br(v);
                    erroNumero |= brl is null;
                    // An R$ value ending in exactly four decimals is treated as the exchange rate.
                    // Any other R$ value is the cost in reais.
                    if (Regex.IsMatch(v, @",\d{4}$"))
                        venda = brl;
                    else
                        precoBrl = brl;
                }
                else if (quant is null)
                    isin.Add(t);
            }

            // If the row itself gave no rate, the first four-decimal number, bare or after «R$ »,
            // in the row or its neighbours is used.
            foreach (var (_, texto) in todas)
            {
                if (venda is null && Regex.IsMatch(texto, @"^\d+,\d{4}$"))
                    venda = LeituraDoPdf.Br(texto);
                else if (venda is null && texto.StartsWith("R$ ", StringComparison.Ordinal) &&
                         Regex.IsMatch(texto[3..], @"^\d+,\d{4}$"))
                    venda = LeituraDoPdf.Br(texto[3..]);
            }

            // A linha do rendimento e do imposto vem até três linhas abaixo.
            decimal? ir = null, ext = null;
            // The search covers at most the three lines below. The first line matching the result
            // pattern ends it, whether it parsed or not.
            for (var d = i + 1; d < Math.Min(linhas.Count, i + 4); d++)
            {
                if (RxResultado.Match(linhas[d].Texto.Replace(" | ", " ")) is not { Success: true } m)
                    continue;
                var brL = LeituraDoPdf.Br(m.Groups[2].Value);
                // A minus sign before «R$» flips the parsed value, so «-R$ 12,50» gives the
                // negative of 12,50.
                ir = brL is null ? null : brL * (m.Groups[1].Value == "-" ? -1 : 1);
                var brE = LeituraDoPdf.Br(m.Groups[4].Value);
                ext = brE is null ? null : brE * (m.Groups[3].Value == "-" ? -1 : 1);
                if (ir is not null && ext is not null) break;
                erros.Add($"{nomeArquivo}: p.{linhas[d].Pagina + 1} «{linhas[d].Texto}»: o rendimento ou o imposto do ano está ilegível");
                break;
            }

            // An asset is dropped with an error when its quantity or dollar cost is missing or any
            // number failed to parse. A missing rate or BRL cost becomes 0, and the result values
            // may stay null.
            if (quant is null || precoUsd is null || erroNumero)
                erros.Add($"{nomeArquivo}: p.{linhas[i].Pagina + 1} «{linhas[i].Texto}»: quantidade ou custo ilegível");
            else
                ativos.Add(new AtivoAnualAvenue(cs[1].Item2, AvenueCsv.Ticker(nome),
                    string.Join(" ", isin), quant.Value, precoUsd.Value,
                    venda ?? 0m, precoBrl ?? 0m, ir, ext));
        }

        // The cash balance is null when no «SALDO DE US$ … NA CORRETORA» line was found.
        return new PosicaoAnualAvenue(ano, nomeArquivo, saldoCaixa, ativos);
    }

    /// <summary>dd/mm/aaaa na forma aaaa-mm-dd.</summary>
    static string? DataIso(string ddmmaaaa)
    {
        // A string that does not split into exactly three parts gives null. The parts are passed
        // to LeituraDoPdf.DataIso as year, month, day.
        var p = ddmmaaaa.Split('/');
        return p.Length == 3 ? LeituraDoPdf.DataIso(p[2], p[1], p[0]) : null;
    }

    /// <summary>«-$ 1,234.56» e «$ 0.12» são dólar; espaços dispensados.</summary>
    static decimal? Usd(string t)
    {
        // Spaces are removed before matching, so «-$ 1,234.56» becomes «-$1,234.56». The captured
        // «1,234.56» becomes «1234.56», and the leading minus gives −1234.56.
        var m = RxUsd.Match(t.Replace(" ", ""));
        if (!m.Success) return null;
        var v = LeituraDoPdf.Invariante(m.Groups[1].Value.Replace(",", ""));
        var sinal = t.StartsWith("-", StringComparison.Ordinal) ? -1 : 1;
        return v is null ? null : v.Value * sinal;
    }

    /// <summary>
    /// Commas are dropped as thousands separators, so «1,234.5» is parsed as 1234.5.
    /// </summary>
    static decimal? Num(string t) => LeituraDoPdf.Invariante(t.Replace(",", ""));
}
