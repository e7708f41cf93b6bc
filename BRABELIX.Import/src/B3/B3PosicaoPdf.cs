using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.B3;

// O extrato de posição da B3: a carteira na data, ativo por ativo, com o preço na
// data e o valor. A posição é o estado da carteira na data, o movimento é a mudança
// que a gera.
//  - a leitura é por coordenada X: cada coluna do cabeçalho da tabela marca a faixa
//    das células abaixo dela.
//  - data e CPF saem do cabeçalho do extrato.
public static partial class B3PosicaoPdf
{
    static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    static readonly Regex RxData = new(@"^Data:[ ]*([0-9]{2}/[0-9]{2}/[0-9]{4})", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly Regex RxCpf = new(@"CPF/CNPJ:[ ]*([0-9./-]{11,18})", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// A product like "ABCD11 - name" yields "ABCD11". The space-dash-space after the code is
    /// required.
    /// </summary>
    static readonly Regex RxTicker = new(@"^([A-Z][A-Z0-9]{3}[0-9]{1,2}[A-Z]?)[ ]+-[ ]", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Accepts dot-grouped thousands ("1.234,5" gives 1234.5) or plain digits ("1234,5"), always
    /// with a comma as decimal separator.
    /// </summary>
    static readonly Regex RxNumero = new(@"^[0-9]{1,3}(?:[.][0-9]{3})*(?:,[0-9]+)?$|^[0-9]+(?:,[0-9]+)?$", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly Regex RxDinheiro = new(@"^(?:R[$][ ]*)?([0-9]{1,3}(?:[.][0-9]{3})*,[0-9]{2,})$",
    System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly Regex RxDataDaCelula = new(@"^[0-9]{2}/[0-9]{2}/[0-9]{4}$",
    System.Text.RegularExpressions.RegexOptions.Compiled);

    // é este extrato: diz «Extrato de Posição» e tem «Filtros aplicados» e a data
    // do filtro.
    public static bool EhPosicao(IReadOnlyList<LinhaDeTexto> linhas)
    {
        return linhas.Any(l => l.Colunas.Any(c => c.Item2.Trim() == "Extrato de Posição"))
            && linhas.Any(l => l.Colunas.Any(c => c.Item2.Trim() == "Filtros aplicados"))
            && linhas.Any(l => l.Colunas.Any(c => RxData.IsMatch(c.Item2.Trim())));
    }

    public static bool EhPosicao(byte[] pdf)
    {
        // Any read failure except out of memory means "not this statement" instead of an error.
        try { return EhPosicao(PdfTextoExtractor.Linhas(pdf, 2.5, true)); }
        catch (Exception e) when (e is not OutOfMemoryException) { return false; }
    }

    static decimal? Numero(string t) => RxNumero.IsMatch(t.Trim())
        ? decimal.Parse(t.Trim(), NumberStyles.Number, Br) : null;

    static decimal? Dinheiro(string t)
    {
        var m = RxDinheiro.Match(t.Trim());
        return m.Success ? decimal.Parse(m.Groups[1].Value, NumberStyles.Number, Br) : null;
    }

    static string Junta(IEnumerable<string> partes)
        => Regex.Replace(string.Join(" ", partes.Select(p => p.Trim()).Where(p => p.Length > 0)), "[ ]+", " ").Trim();

    // lê as tabelas do extrato: cada cabeçalho «Produto ... Quantidade ...» abre uma
    // tabela, que vai até o «Total» ou o próximo cabeçalho. A seção é o título de uma
    // só célula logo acima do cabeçalho.
    public static PosicaoB3 Ler(IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        // The first "Data:" cell in the document is used. An unparsable date leaves dataIso empty,
        // and that error is reported once.
        var crua = linhas.SelectMany(l => l.Colunas).Select(c => RxData.Match(c.Item2.Trim())).FirstOrDefault(m => m.Success)?.Groups[1].Value;
        var dataIso = crua != null && DateTime.TryParseExact(crua, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
        if (dataIso.Length == 0) erros.Add("o extrato de posição não traz a data do filtro («Data: dd/mm/aaaa»): exporte de novo com a data escolhida");
        var cpfCru = linhas.SelectMany(l => l.Colunas).Select(c => RxCpf.Match(c.Item2)).FirstOrDefault(m => m.Success)?.Groups[1].Value;
        // Only digits are kept, so dots, slash and dash are dropped. A missing CPF stays null.
        var cpf = cpfCru != null ? new string(cpfCru.Where(char.IsAsciiDigit).ToArray()) : null;

        var itens = new List<ItemDaPosicaoB3>();
        foreach (var pg in linhas.GroupBy(l => l.Pagina).OrderBy(g => g.Key))
        {
            // PDF Y grows upward, so sorting by descending Y puts the page in reading order, top
            // to bottom. Indices below depend on this order.
            var daPagina = pg.OrderByDescending(l => l.Y).ToList();
            for (int i = 0; i < daPagina.Count; i++)
            {
                if (daPagina[i].Colunas.Count < 3 || daPagina[i].Colunas[0].Item2.Trim() != "Produto") continue;
                // o cabeçalho da tabela tem a coluna «Quantidade»; os resumos não
                if (!daPagina[i].Colunas.Any(c => c.Item2.Trim() == "Quantidade")) continue;
                var cab = daPagina[i];
                // Only lines above the header within 80 units count, and LastOrDefault picks the
                // one nearest the header. Labels like "Valor", "Total", "R$…" and "Preço…" are
                // excluded so a stray summary cell is not taken as the section.
                var secao = daPagina.Take(i)
                    .Where(l => l.Colunas.Count == 1 && l.Y - cab.Y < 80
                        && l.Colunas[0].Item2.Trim() is { Length: > 2 } r && r != "Valor" && r != "Total"
                        && !r.StartsWith("R$", StringComparison.Ordinal) && !r.StartsWith("Preço", StringComparison.Ordinal))
                    .Select(l => l.Colunas[0].Item2.Trim())
                    .LastOrDefault() ?? "";
                var xQtd = cab.Colunas.FirstOrDefault(c => c.Item2.Trim().StartsWith("Quantidade", StringComparison.Ordinal)).Item1;
                var xSegunda = cab.Colunas[1].Item1;
                var xInst = cab.Colunas.FirstOrDefault(c => c.Item2.Trim().StartsWith("Institui", StringComparison.Ordinal)).Item1;
                var xTipo = cab.Colunas.FirstOrDefault(c => c.Item2.Trim().StartsWith("Tipo", StringComparison.Ordinal)).Item1;
                var xVenc = cab.Colunas.FirstOrDefault(c => c.Item2.Trim().StartsWith("Vencimento", StringComparison.Ordinal)).Item1;
                // Right edge of the quantity column is the next header column's X. If no column
                // lies to the right, it falls back to xQtd + 70.
                var xDepoisDaQtd = cab.Colunas.Where(c => c.Item1 > xQtd).Select(c => c.Item1).DefaultIfEmpty(xQtd + 70).Min();
                var janela = new List<LinhaDeTexto>();
                for (int j = i + 1; j < daPagina.Count; j++)
                {
                    if (daPagina[j].Colunas.Any(c => c.Item2.Trim() == "Total") || daPagina[j].Colunas[0].Item2.Trim() == "Produto") break;
                    // a continuação do próprio cabeçalho (rótulos em duas linhas) não entra
                    if (cab.Y - daPagina[j].Y >= 9) janela.Add(daPagina[j]);
                }
                var ancoras = janela.Where(l => l.Colunas.Any(c => EhAncora(c, xQtd, xDepoisDaQtd))).Select(l => l.Y).ToList();
                foreach (var ay in ancoras)
                {
                    // cada linha da janela vai para a âncora mais próxima
                    var grupo = janela.Where(l => Math.Abs(l.Y - ay) <= 14 && ancoras.All(o => o == ay || Math.Abs(l.Y - ay) <= Math.Abs(l.Y - o)))
                        .OrderByDescending(l => l.Y).ToList();
                    var celulas = grupo.SelectMany(l => l.Colunas).ToList();
                    var produto = Junta(celulas.Where(c => c.Item1 < xSegunda - 5).Select(c => c.Item2));
                    // Institution ends 15 units before the maturity column when that column lies
                    // to its right. Otherwise it ends before quantity. With no institution column
                    // (xInst 0) it stays empty.
                    var inst = Junta(celulas.Where(c => xInst > 0 && c.Item1 >= xInst - 5 && c.Item1 < (xVenc > xInst ? xVenc : xQtd) - 15).Select(c => c.Item2));
                    // Type ends where the institution column starts. Without an institution column
                    // the range is empty, so tipo ends up null below.
                    var tipo = xTipo > 0 ? Junta(celulas.Where(c => c.Item1 >= xTipo - 5 && c.Item1 < xInst - 5).Select(c => c.Item2)) : null;
                    var venc = xVenc > 0 ? celulas.Where(c => c.Item1 >= xVenc - 10 && c.Item1 < xQtd - 15).Select(c => c.Item2.Trim()).Where(t => RxDataDaCelula.IsMatch(t)).FirstOrDefault() : null;
                    // The 25-unit left margin catches right-aligned numbers that start before the
                    // header label. The first cell that parses as a number wins.
                    var quantidade = celulas.Where(c => c.Item1 >= xQtd - 25 && c.Item1 < xDepoisDaQtd - 10).Select(c => Numero(c.Item2)).FirstOrDefault(n => n.HasValue);
                    // Only values with a comma and at least two decimals count as money, and they
                    // are ordered left to right. Example: "R$ 1.234,56" gives 1234.56.
                    var numerosAcima = celulas.Where(c => c.Item1 >= xDepoisDaQtd - 25).Select(c => (c.Item1, Dinheiro(c.Item2))).Where(v => v.Item2.HasValue).OrderBy(v => v.Item1).ToList();
                    // A row with no quantity, or one whose product is empty, is skipped, so only
                    // asset rows become items.
                    if (quantidade == null || produto.Length == 0) continue;   // nada de quantidade: não é ativo
                    var tm = RxTicker.Match(produto);
                    var ticker = tm.Success ? tm.Groups[1].Value : null;
                    var vencIso = venc != null && DateTime.TryParseExact(venc, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dv) ? dv.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
                    // à direita da quantidade: o preço (quando há dois números) e o valor (o último)
                    var preco = numerosAcima.Count >= 2 ? numerosAcima[0].Item2 : null;
                    var valor = numerosAcima.Count >= 1 ? numerosAcima[numerosAcima.Count - 1].Item2 : null;
                    itens.Add(new ItemDaPosicaoB3(
                        secao,
                        produto, ticker, string.IsNullOrEmpty(tipo) ? null : tipo, inst,
                        vencIso, quantidade.Value,
                        preco, valor));
                }
            }
        }
        // Only reported when the date was found, so a missing date does not also produce this
        // second error.
        if (itens.Count == 0 && dataIso.Length > 0) erros.Add("o extrato de posição não trouxe nenhuma linha de ativo legível");
        return new PosicaoB3(dataIso, cpf, itens);
    }

    // os ativos com ticker vão para a custódia da B3; os sem ticker (renda fixa)
    // são lidos mas não entram na conferência
    public static IReadOnlyList<LinhaB3> LinhasB3(PosicaoB3 p)
    {
        var l = new List<LinhaB3>();
        // n numbers the lines in the order the items were read.
        int n = 0;
        foreach (var it in p.Itens)
        {
            var inst = it.Instituicao.Length > 0 ? it.Instituicao : "instituição não informada";
            if (it.Ticker != null)
            {
                // The key is date, ticker and institution, so the same ticker at two institutions
                // gives two lines.
                l.Add(new LinhaB3(p.DataIso, "", "Custódia da B3",
                    it.Produto, it.Ticker, inst, it.Quantidade, it.Preco, it.Valor, DestinoB3.CustodiaB3,
                    "custódia da B3 no dia: a conferência da implantação e a prévia da declaração comparam a carteira com ela (a carteira não muda)",
                    $"b3pos:{p.DataIso}:{it.Ticker}:{inst}", n++));
            }
            else
            {
                // sem ticker: a linha fica registrada, com o vencimento quando houver
                l.Add(new LinhaB3(p.DataIso, "", it.Secao,
                    it.Produto, it.Produto, inst, it.Quantidade, it.Preco, it.Valor, DestinoB3.Ignorado,
                    "renda fixa lida e não usada: a conferência compara só ações e fundos imobiliários; a posição da renda fixa você confere em Investimentos › Aplicações (renda fixa e fundos)" +
                    (it.VencimentoIso is { } v ? $" (vence em {v[8..10]}/{v[5..7]}/{v[..4]})" : ""),
                    $"b3pos:{p.DataIso}:{it.Produto}:{inst}:{it.VencimentoIso}:{it.Quantidade.ToString(CultureInfo.InvariantCulture)}", n++));
            }
        }
        return l;
    }

    // cabeçalho de planilha de posição (XLSX/CSV): a rejeição avisa que há uma
    // posição, que ela não vem na planilha.
    public static bool EhPlanilhaDePosicao(string[] cabecalho)
    {
        // Fewer than six columns cannot be this spreadsheet. One of the two code columns is also
        // required to tell it apart from other tables.
        if (cabecalho.Length < 6) return false;
        if (cabecalho[0].Trim() != "Produto") return false;
        if (!cabecalho.Any(c => c.Trim() == "Quantidade")) return false;
        return cabecalho.Any(c => c.Trim() is "Código de Negociação")
            || cabecalho.Any(c => c.Trim().StartsWith("Código ISIN", StringComparison.Ordinal));
    }

    public static bool PlanilhaTemLinhas(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas)
    {
        // alguma aba tem, abaixo do cabeçalho, uma linha com valor na coluna «Quantidade»
        return abas.Values.Any(linhas =>
            linhas.Count > 1
            && Array.FindIndex(linhas[0], c => c.Trim() == "Quantidade") is var iq && iq >= 0
            && linhas.Skip(1).Any(l => l.Length > iq && Dinheiro(l[iq]) is > 0));
    }

    public static string VozDaPlanilha(bool temLinhas) => temLinhas
        ? "esta é a planilha de posição da B3, e ela não traz o dia da posição: importe o PDF «Extrato de Posição» exportado junto com ela (o PDF diz a data do filtro)"
        : "a planilha de posição da B3 veio vazia, só com os cabeçalhos: exporte o «Extrato de Posição» em PDF na área do investidor, com a data escolhida, e importe o PDF";
}
