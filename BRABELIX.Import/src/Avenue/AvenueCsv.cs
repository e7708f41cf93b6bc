using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BRABELIX.Import.Avenue;

/// <summary>Extrato e arquivos de câmbio da Avenue em CSV. Os valores do extrato estão em <b>dólar</b>; cada linha é classificada pela descrição, que fica no lançamento como chegou.</summary>
public static class AvenueCsv
{
    /// <summary>O cabeçalho do extrato de investimentos.</summary>
    public static bool EhExtrato(string cabecalho)
        => cabecalho.Contains("Data transação", StringComparison.Ordinal) && cabecalho.Contains("Saldo", StringComparison.Ordinal);

    /// <summary>O arquivo de relatórios <c>cambio.csv</c>: o cabeçalho traz a coluna <c>Cotação (R$)</c>.</summary>
    public static bool EhCambio(string cabecalho) => cabecalho.Contains("Cotação (R$)", StringComparison.Ordinal);

    /// <summary>Cada linha do extrato recebe um identificador canônico — um hash da chave da linha (data, tipo, ticker e valor em dólar) com um contador que desempata as linhas de mesma chave. Mora no lançamento (campo <see cref="LinhaAvenue.IdExterno"/>): é o que faz do <b>mesmo arquivo reenviado um duplicado</b>.</summary>
    public static IReadOnlyList<LinhaAvenue> ComIdsCanonicos(IReadOnlyList<LinhaAvenue> linhas)
    {
        var ultimoPorChave = new Dictionary<string, int>(StringComparer.Ordinal);
        var saida = new List<LinhaAvenue>(linhas.Count);
        // The order is fixed by date, then file name, then descending Ordem, so the tie-break
        // counters always come out the same. Re-sending the same file therefore yields the same
        // ids, and the new lines are caught as duplicates.
        foreach (var linha in linhas.OrderBy(x => x.DataIso, StringComparer.Ordinal)
                                    .ThenBy(x => x.Arquivo, StringComparer.Ordinal)
                                    .ThenByDescending(x => x.Ordem))
        {
            var chave = Chave(linha, linha.DataIso);
            // The first line with a given key gets 0, and each later line with the same key gets
            // the next number. Two identical buys on one day get counters 0 and 1, so they stay
            // distinct.
            ultimoPorChave[chave] = ultimoPorChave.TryGetValue(chave, out var n) ? n + 1 : 0;
            // The id is the same string IdCom builds from Chave and the counter, so the two must
            // keep matching.
            saida.Add(linha with { IdExterno = "avenue:" + Hash(chave + "|" + ultimoPorChave[chave].ToString(CultureInfo.InvariantCulture)) });
        }
        return saida;
    }

    public static IReadOnlyList<LinhaAvenue> LerExtrato(string nomeArquivo, string texto, List<string> erros)
    {
        var linhas = new List<LinhaAvenue>();
        var csv = LerCsv(texto);
        for (int i = 1; i < csv.Count; i++) // 0 = cabeçalho
        {
            var c = csv[i];
            // A blank line that parsed to one empty field is skipped without a message. Rows with
            // two to four fields are reported and skipped.
            if (c.Length < 5)
            {
                if (c.Length > 1 || (c.Length == 1 && c[0].Trim().Length > 0))
                    erros.Add($"{nomeArquivo}: linha {i + 1} com {c.Length} colunas");
                continue;
            }
            try
            {
                var data = DataIso(c[0]);
                var liquidacao = DataIso(c[1]);
                var descricao = c[2].Replace('\u00A0', ' ').Trim();
                var valorUsd = ValorUsd(c[3]);
                var saldoUsd = ValorUsd(c[4]);
                var (tipo, ticker, quantidade, cotacao, rateada) = Classificar(descricao, valorUsd);
                linhas.Add(new LinhaAvenue(data, liquidacao, descricao, valorUsd, saldoUsd,
                    tipo, ticker, quantidade, cotacao, rateada, "", nomeArquivo, i - 1));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Only a FormatException's own message reaches the user. Any other failure, such
                // as a zero price in the quantity division, is reported as "formato inesperado".
                erros.Add($"{nomeArquivo}: linha {i + 1} ilegível ({(e is FormatException ? e.Message : "formato inesperado")})");
            }
        }
        // Ids are assigned only after every row is read, since counters depend on all lines
        // sharing a key.
        return ComIdsCanonicos(linhas);
    }

    /// <summary>Os recibos <b>concluídos</b>; os demais ficam de fora.</summary>
    public static IReadOnlyList<CambioAvenue> LerCambios(string nomeArquivo, string texto, List<string> erros)
    {
        var saida = new List<CambioAvenue>();
        var csv = LerCsv(texto);
        for (int i = 1; i < csv.Count; i++) // 0 = cabeçalho
        {
            var c = csv[i];
            if (c.Length < 9)
            {
                if (c.Length > 1) erros.Add($"{nomeArquivo}: linha {i + 1} com {c.Length} colunas");
                continue;
            }
            try
            {
                var status = c[8].Trim();
                // Receipts that are not concluded are dropped without adding an error.
                if (!status.Equals("Concluído", StringComparison.OrdinalIgnoreCase)) continue;
                var par = c[2].Trim().ToUpperInvariant();
                // The pair column reading BRL marks a dollar purchase. Fields 4 to 7 are pt-BR
                // numbers, unlike the dollar amounts in the statement.
                saida.Add(new CambioAvenue(DataIso(c[0]), par == "BRL", NumBr(c[4]), NumBr(c[5]), NumBr(c[6]), NumBr(c[7]), nomeArquivo));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                erros.Add($"{nomeArquivo}: linha {i + 1} ilegível ({(e is FormatException ? e.Message : "formato inesperado")})");
            }
        }
        return saida;
    }

    // --- classificação -------------------------------------------------------

    private static (TipoAvenue tipo, string? ticker, decimal? qtde, decimal? cotacao, bool rateada)
        Classificar(string desc, decimal valorUsd)
    {
        var m = RxOperacao.Match(desc);
        if (m.Success)
        {
            var tipo = m.Groups[1].Value == "Compra" ? TipoAvenue.Compra : TipoAvenue.Venda;
            // Group 3 matches only the literal "UCITS ", so a non-empty capture means a UCITS
            // line.
            var partido = m.Groups[3].Success && m.Groups[3].Value.Length > 0; // UCITS — ETF de sede irlandesa
            var ticker = Ticker(m.Groups[4].Value);
            decimal precoUsd = NumBr(m.Groups[5].Value);
            // Quantidade inteira fica como está; fracionada (ou ausente), sai do valor
            // pago dividido pelo preço, na 5ª casa decimal.
            decimal? qtde;
            if (m.Groups[2].Success && m.Groups[2].Value.Length > 0)
            {
                var q = NumBr(m.Groups[2].Value);
                // A whole quantity is kept as written. A fractional one is recomputed from amount
                // over price: -108.20 at 10.82 gives 10.00000. This is the absolute value, so buys
                // and sells both give a positive quantity.
                qtde = q == Math.Truncate(q) ? q : Math.Round(Math.Abs(valorUsd) / precoUsd, 5, MidpointRounding.AwayFromZero);
            }
            else qtde = Math.Round(Math.Abs(valorUsd) / precoUsd, 5, MidpointRounding.AwayFromZero);
            return (tipo, ticker, qtde, precoUsd, partido);
        }
        if ((m = RxDividendo.Match(desc)).Success) return (TipoAvenue.Dividendo, Ticker(m.Groups[1].Value), null, null, false);
        if ((m = RxImposto.Match(desc)).Success) return (TipoAvenue.Imposto, Ticker(m.Groups[1].Value), null, null, false);
        if ((m = RxEstorno.Match(desc)).Success) return (TipoAvenue.EstornoImposto, Ticker(m.Groups[1].Value), null, null, false);
        if ((m = RxCorretagem.Match(desc)).Success)
        {
            // A taxa pode carregar o ticker; a comissão de venda de UCITS é do VDST.
            string? t = m.Groups[1].Success && m.Groups[1].Value.Length > 0 ? Ticker(m.Groups[1].Value)
                      : m.Groups[2].Success && m.Groups[2].Value.Length > 0 ? "VDST" : null;
            return (TipoAvenue.Corretagem, t, null, null, false);
        }
        // These two descriptions must match exactly, apart from the non-breaking spaces already
        // turned into spaces.
        if (desc == "Câmbio de real para dólar") return (TipoAvenue.CambioEntrada, null, null, null, false);
        if (desc == "Câmbio de dólar para real") return (TipoAvenue.CambioSaida, null, null, null, false);
        if (desc.StartsWith("Promoção Avenue", StringComparison.OrdinalIgnoreCase)) return (TipoAvenue.Promocao, null, null, null, false);
        // Anything unmatched becomes Outro, and its description then enters the canonical key.
        return (TipoAvenue.Outro, null, null, null, false);
    }

    /// <summary>O ticker pelo qual uma cota identificada pelo ISIN é conhecida.</summary>
    public static readonly IReadOnlyDictionary<string, string> ApelidosDeTicker =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["IE00BLRPPV00"] = "VDST",
        };

    /// <summary>O ticker é o que vem antes do primeiro ponto, em maiúsculas, trocado pelo apelido quando houver.</summary>
    public static string Ticker(string cru)
    {
        // "USRT.LORE" becomes "USRT". A bare ISIN listed in ApelidosDeTicker is replaced by its
        // ticker.
        var nome = cru.Split('.')[0].Trim().ToUpperInvariant();
        return ApelidosDeTicker.TryGetValue(nome, out var apelido) ? apelido : nome;
    }

    /// <summary>Avenue escreve dd/mm/aaaa. Aceita-se só o ano entre 1900 e 2100: erro de digitação alheio não vira data no futuro longínquo.</summary>
    private static string DataIso(string ddmmaaaa)
    {
        var s = ddmmaaaa.Trim();
        bool ok = DateTime.TryParseExact(s, new[] { "dd/MM/yyyy", "d/M/yyyy" }, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dt);
        // A date that parses but falls outside 1900 to 2100 is rejected with the same message as
        // an impossible date.
        if (ok && (dt.Year < 1900 || dt.Year > 2100)) ok = false;
        if (!ok) throw new FormatException($"a data «{s}» não existe no calendário");
        // ISO form sorts correctly as an ordinal string, which ComIdsCanonicos relies on.
        return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private const char Nbsp = '\u00A0';

    private static readonly CultureInfo Br = new("pt-BR");

    // “Compra de UCITS USRT.LORE a $ 10,82 cada”.
    private static readonly Regex RxOperacao = new(@"^(Compra|Venda) de (?:([\d.,]+) )?(UCITS )?([A-Z0-9.]+) a \$ ([\d.,]+) cada$", RegexOptions.Compiled);
    private static readonly Regex RxDividendo = new(@"^Dividendos de ([A-Z0-9.]+)$", RegexOptions.Compiled);
    private static readonly Regex RxImposto = new(@"^Imposto sobre dividendo de ([A-Z0-9.]+)$", RegexOptions.Compiled);
    private static readonly Regex RxEstorno = new(@"^Estorno de imposto sobre dividendo de ([A-Z0-9.]+)$", RegexOptions.Compiled);
    private static readonly Regex RxCorretagem = new(@"^Cobrança de taxa de corretagem(?: de ([A-Z0-9.]+))?$|^Taxa de comissão de venda de (UCITS)$", RegexOptions.Compiled);

    // --- CSV vírgula-delimitado com aspas (o da Avenue); aspas duplicadas dentro
    // de um campo quotado valem como uma aspa. --------------------------------------------
    public static IReadOnlyList<string[]> LerCsv(string texto)
    {
        var linhas = new List<string[]>();
        foreach (var linha in texto.Replace("\r\n", "\n").Split('\n'))
        {
            if (linha.Trim().Length == 0) continue;
            var campos = new List<string>();
            var atual = new StringBuilder();
            bool emAspas = false;
            for (int i = 0; i < linha.Length; i++)
            {
                var ch = linha[i];
                if (emAspas)
                {
                    // Inside quotes, a doubled quote adds one quote character and skips the
                    // second. A single quote closes the field.
                    if (ch == '"') { if (i + 1 < linha.Length && linha[i + 1] == '"') { atual.Append('"'); i++; } else emAspas = false; }
                    else atual.Append(ch);
                }
                else if (ch == '"') emAspas = true;
                else if (ch == ',') { campos.Add(atual.ToString()); atual.Clear(); }
                else atual.Append(ch);
            }
            // The last field is added even when empty, so "a,b," gives three fields.
            campos.Add(atual.ToString());
            linhas.Add(campos.ToArray());
        }
        return linhas;
    }


    /// <summary>Valor do extrato em DÓLAR.
    /// Aqui a vírgula é separador de MILHAR (o ponto separa os centavos): a forma do pt-BR casaria em
    /// silêncio e multiplicaria qualquer grande movimento por mil.</summary>
    private static decimal ValorUsd(string s)
    {
        var dig = s.Replace(Nbsp, ' ').Trim();
        // A comma is accepted only as a group separator: "1,234.56" passes, but "12,50" is
        // rejected rather than read as 1250.
        if (dig.Contains(',') && !System.Text.RegularExpressions.Regex.IsMatch(dig, @"^[-+]?\d{1,3}(,\d{3})+(\.\d+)?$"))
            throw new FormatException($"o valor «{dig}» não é um número em dólar (o ponto separa os centavos)");
        if (!decimal.TryParse(dig, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var v))
            throw new FormatException($"o valor «{dig}» não é um número");
        return v;
    }

    /// <summary>A chave canônica de um lançamento (sem a ordem de desempate) — compartilhada com
    /// <see cref="IdCom"/>, que precisa casar a mesma coisa que o <see cref="ComIdsCanonicos"/>.
    /// A descrição entra quando a linha não tem ticker e é promoção ou outro movimento.
    /// </summary>
    private static string Chave(LinhaAvenue l, string dataIso)
        => $"{dataIso}|{l.Tipo}|{l.Ticker ?? ""}|{l.ValorUsd.ToString("0.00", CultureInfo.InvariantCulture)}"
           + (l.Ticker is null && l.Tipo is TipoAvenue.Promocao or TipoAvenue.Outro ? "|" + l.Descricao.Trim().ToUpperInvariant() : "");

    /// <summary>O identificador canônico de um lançamento para uma data e um número de desempate
    /// dados — o mesmo que o <see cref="ComIdsCanonicos"/> produz.
    /// </summary>
    public static string IdCom(LinhaAvenue l, string dataIso, int n)
        => "avenue:" + Hash(Chave(l, dataIso) + "|" + n.ToString(CultureInfo.InvariantCulture));


    /// <summary>Números em pt-BR: ponto de milhar, vírgula decimal. Com ponto, a parte inteira
    /// precisa ter ATÉ TRÊS dígitos seguida de grupos de três.</summary>
    private static decimal NumBr(string s)
    {
        var dig = s.Replace("\u00A0", " ").Trim();
        // A dot is accepted only as a group separator: "1.234,56" passes, but "10.82" is rejected
        // rather than read as 1082.
        if (dig.Contains('.') && !System.Text.RegularExpressions.Regex.IsMatch(dig, @"^[-+]?\d{1,3}(\.\d{3})+(,\d+)?$"))
            throw new FormatException($"o valor «{dig}» não é um número em reais (a vírgula separa os centavos)");
        if (!decimal.TryParse(dig, NumberStyles.Number, Br, out var v)) throw new FormatException($"o valor «{dig}» não é um número");
        return v;
    }

    private static string Hash(string s)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..16].ToLowerInvariant();
}
