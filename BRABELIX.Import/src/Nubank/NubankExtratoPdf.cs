using System.Text;
using System.Text.RegularExpressions;
using BRABELIX.Vocabulario;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Nubank;

/// <summary>
/// O extrato da conta do Nubank a partir do PDF baixado no app.
/// O que vem no PDF: um cabeçalho com os totais do período (saldo
/// inicial, rendimento líquido, total de entradas, total de saídas, saldo
/// final) e, dia a dia, a data ("03 JAN 2025"), o total de entradas e o total
/// de saídas daquele dia, e embaixo de cada total as linhas das movimentações
/// desse lado, com o histórico e o valor. O valor sai NEGATIVO na saída.
/// </summary>
public static class NubankExtratoPdf
{
    /// <summary>O COMPE do Nubank Pagamentos.</summary>
    public const string Instituicao = "0260";

    static readonly Regex RxDia =
        new(@"^(\d{2}) (JAN|FEV|MAR|ABR|MAI|JUN|JUL|AGO|SET|OUT|NOV|DEZ) (\d{4})$",
            RegexOptions.Compiled);

    static readonly Regex RxPeriodo =
        new(@"^(\d{2}) DE (\p{L}+) DE (\d{4})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static readonly Regex RxConta = new(@"^\d{6,12}-\d$", RegexOptions.Compiled);

    /// <summary>
    /// A data ISO de uma data do período por extenso («01 DE JANEIRO DE 2025»),
    /// ou null quando ilegível.
    /// </summary>
    internal static string? DataDoPeriodo(string t)
    {
        Match m = RxPeriodo.Match(t.Trim());
        int mes = ValorDoPdf.Mes(m.Groups[2].Value);
        // Mes is called even when the match failed. The result is only used once Success is
        // confirmed.
        return !m.Success || mes <= 0
            ? null
            : LeituraDoPdf.DataIso(m.Groups[3].Value, mes.ToString("00"), m.Groups[1].Value);
    }

    /// <summary>
    /// Se as linhas são do extrato da conta do Nubank: o nome do banco, o
    /// «Saldo final do período» e o «VALORES EM R$».
    /// </summary>
    public static bool EhExtrato(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Contem("Nu Pagamentos S.A.") || l.Contem("nubank.com.br"))
        && linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "Saldo final do período"))
            && linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "VALORES EM R$"));

    /// <summary>
    /// O valor ao lado de um rótulo do quadro de totais do período (a coluna
    /// do rótulo fica à direita da página).
    /// </summary>
    private static Decimal? Rotulo(IReadOnlyList<LinhaDeTexto> linhas, string rotulo)
    {
        foreach (LinhaDeTexto l in linhas)
        {
            List<string> textos = [.. l.Colunas.Select(c => c.Texto.Trim())];
            int i = textos.FindIndex(c => c == rotulo);
            // Only labels to the right of x 250 count, so the period summary box is read rather
            // than a same-named label elsewhere.
            if (i >= 0 && i + 1 < textos.Count && l.Colunas[i].X > 250)
            {
                Decimal? valor = ValorDoPdf.Ler(textos[i + 1].Replace(" ", ""));
                if (valor.HasValue)
                    return valor;
            }
        }

        return null;
    }

    /// <summary>
    /// Lê as movimentações da conta corrente, com o sinal do bloco em que
    /// aparecem («Total de entradas» ou «Total de saídas»).
    /// </summary>
    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo) =>
        Ler(linhas, nomeArquivo, out _);

    /// <summary>Como <see cref="Ler(IReadOnlyList{LinhaDeTexto}, string)"/>, mais os totais do extrato.</summary>
    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo, out Resumo resumo)
    {
        List<string> avisos = [];
        string? conta = linhas.SelectMany(l => l.Colunas).Select(c => c.Texto.Trim())
            .FirstOrDefault(t => RxConta.IsMatch(t));
        string? normal = null;
        string? respondeu = null;
        LinhaDeTexto? titulo = linhas.FirstOrDefault(
            l => l.Colunas.Count >= 2 && RxPeriodo.IsMatch(l.Colunas[0].Texto.Trim())
                && l.Colunas[1].Texto.Trim().StartsWith("a ", StringComparison.Ordinal));
        if (titulo is not null)
        {
            normal = DataDoPeriodo(titulo.Colunas[0].Texto);
            // Drops the leading "a " of the end date ("a 31 DE JANEIRO DE 2025") before parsing
            // it.
            respondeu = DataDoPeriodo(titulo.Colunas[1].Texto.Trim()[2..]);
        }

        string Juntar(List<string> partes)
        {
            StringBuilder m = new();
            foreach (string p in partes)
            {
                // A space goes between parts except when the text so far ends in a digit followed
                // by '-' and the next part starts with a digit. That way "123-" and "4" join as
                // "123-4", and a number split across two lines stays whole.
                if (m.Length != 0
                    && (m[m.Length - 1] != '-' || m.Length <= 1 || !char.IsDigit(m[m.Length - 2])
                        || p.Length == 0 || !char.IsDigit(p[0])))
                    m.Append(' ');
                m.Append(p);
            }

            return m.ToString();
        }

        Decimal? saldoInicial = Rotulo(linhas, "Saldo inicial");
        Decimal? rendimento = Rotulo(linhas, "Rendimento líquido");
        Decimal? totalEntradas = Rotulo(linhas, "Total de entradas");
        Decimal? totalSaidas = Rotulo(linhas, "Total de saídas");
        Decimal? saldoFinal = Rotulo(linhas, "Saldo final do período");
        List<(string, int, string, List<string>, decimal, int)> lancados = [];
        List<(int, decimal, int)> blocos = [];
        string? dia = null;
        int atual = 0;
        bool movimentacoes = false;
        foreach (LinhaDeTexto l in linhas)
        {
            List<(double X, string T)> cs =
                [.. l.Colunas.Select(c => (c.X, Texto: c.Texto.Trim()))];
            if (cs.Count == 0)
                continue;
            if (cs[0].T == "Movimentações")
            {
                movimentacoes = true;
                continue;
            }

            // Lines before "Movimentações" belong to the header and totals box and must not be
            // read as entries.
            if (!movimentacoes)
                continue;
            // As ressalvas do fim da lista ('O saldo líquido ...') não podem
            // entrar como histórico de uma transação do último dia.
            if (cs[0].T.StartsWith("O saldo líquido corresponde", StringComparison.Ordinal))
            {
                movimentacoes = false;
                continue;
            }

            int i = 0;
            Match md = RxDia.Match(cs[0].T);
            if (md.Success)
            {
                dia = LeituraDoPdf.DataIso(
                    md.Groups[3].Value, ValorDoPdf.Mes(md.Groups[2].Value).ToString("00"), md.Groups[1].Value);
                // Lines for that day are later rejected because dia is null, so each one also gets
                // its own warning.
                if (dia == null)
                    avisos.Add($"p.{l.Pagina + 1} «{l.Texto}»: a data do dia é ilegível");
                i = 1;
            }

            if (i >= cs.Count)
                continue;

            string item = cs[i].T;
            if (item is "Total de entradas" or "Total de saídas")
            {
                atual = item == "Total de entradas" ? 1 : -1;
                Decimal? valor2 = cs.Skip(i + 1).Select(c => ValorDoPdf.Ler(c.T.Replace(" ", ""))).FirstOrDefault(v => v.HasValue);
                // Each block stores its sign, the absolute printed total, and the index in
                // lancados where its entries begin. The next block's start index marks where this
                // one ends. A block whose total can't be read is compared against 0.
                blocos.Add((atual, Math.Abs(valor2 ?? 0), lancados.Count));
            }
            else if (item == "Saldo do dia")
            {
                // After "Saldo do dia" the sign is 0, so description lines before the next total
                // are rejected with a warning rather than attached to the wrong side.
                atual = 0;
            }
            else
            {
                double x = cs[i].X;
                // A line starting between x 240 and 300 with no amount on it continues the
                // previous entry's description. It is appended to that entry's complement instead
                // of becoming a new entry.
                if (x > 240 && x < 300 && lancados.Count > 0 && !cs.Any(c => ValorDoPdf.Parece(c.T)))
                {
                    lancados[^1].Item4.Add(string.Join(" ", cs.Skip(i).Select(c => c.T)));
                    continue;
                }

                // A new entry's description must start between x 100 and 200. Anything outside
                // that column is skipped without a warning, as is the "Extrato gerado" footer.
                if (x > 200 || x < 100 || item.StartsWith("Extrato gerado", StringComparison.Ordinal))
                    continue;

                // If several columns look like amounts, the rightmost one is taken as the value.
                // The other non-amount columns become the complement.
                Decimal? valor = ValorDoPdf.Ler(cs.Skip(i + 1).LastOrDefault(c => ValorDoPdf.Parece(c.T)).T);
                if (!valor.HasValue || dia == null || atual == 0)
                {
                    avisos.Add($"p.{l.Pagina + 1} «{l.Texto}»: valor, dia ou bloco ilegível; a linha ficou de fora");
                    continue;
                }

                List<string> partes = [.. cs.Skip(i + 1).Where(c => !ValorDoPdf.Parece(c.T)).Select(c => c.T)];
                lancados.Add((dia, atual, item, partes, Math.Abs(valor.Value), l.Pagina));
            }
        }

        List<OfxTransacao> transacoes = [];
        // Ids are built from date, upper-cased memo and amount. The counter keeps identical
        // entries on the same day distinct.
        ExtratoDeArquivo.Contador dup = new("nucc");
        foreach (var (mov, sinal, item, complemento, valor, pag) in lancados)
        {
            string memo = complemento.Count == 0 ? item : item + " - " + Juntar(complemento);
            memo = Regex.Replace(memo, @"\s+", " ").Trim();
            // The sign comes only from the block (+1 for entradas, −1 for saídas). The amount
            // printed on the line is taken as absolute, so a negative outflow doesn't flip twice.
            decimal valorC = sinal * valor;
            string tipoOfx = valorC >= 0 ? "CREDIT" : "DEBIT";
            transacoes.Add(new OfxTransacao(tipoOfx, mov, valorC,
                dup.Id([mov, memo.ToUpperInvariant(), ExtratoDeArquivo.Dinheiro(valorC)]), memo));
        }

        int fora = 0;
        for (int b = 0; b < blocos.Count; b++)
        {
            // The last block runs to the end of lancados. For example, with starts 0, 3 and 5 and
            // 7 entries, the blocks are [0,3), [3,5) and [5,7).
            int de = blocos[b].Item3;
            int ate = b + 1 < blocos.Count ? blocos[b + 1].Item3 : lancados.Count;
            // Item5 is already an absolute value, so an outflow block is compared by magnitude
            // against the absolute "Total de saídas".
            decimal somados = lancados.Skip(de).Take(ate - de).Sum(x => x.Item5);
            if (!ValorDoPdf.Fecha(somados, blocos[b].Item2))
                fora++;
        }

        if (fora > 0)
            avisos.Add($"{fora} {(fora == 1 ? "dia não fecha" : "dias não fecham")}"
                + " com o total do extrato (as linhas lidas diferem do «Total de entradas» ou do «Total de saídas»); confira antes de gravar");
        decimal impresso = transacoes.Sum(t => t.Valor);
        if (saldoInicial is decimal si && saldoFinal is decimal sf
            && !ValorDoPdf.Fecha(si + impresso + (rendimento ?? 0m), sf))
        {
            avisos.Add($"as movimentações lidas não fecham o extrato: o saldo inicial ({ValorDoPdf.Br(si)}) mais as movimentações ({ValorDoPdf.Br(impresso)}) diferente do saldo final ({ValorDoPdf.Br(sf)}); confira antes de gravar");
        }

        if (rendimento is decimal ren && ren != 0)
            avisos.Add($"o extrato diz um rendimento líquido de {ValorDoPdf.Br(ren)} no período, que não vem como linha: ele não foi importado");
        resumo = new Resumo(saldoInicial, rendimento, totalEntradas, totalSaidas, saldoFinal, fora);
        // "Nothing recognised" is reported only when no other warning already explains it and the
        // statement doesn't say there were no movements.
        if (transacoes.Count == 0 && !linhas.Any(l => l.Contem("Nenhuma movimentação realizada"))
            && avisos.Count == 0)
        {
            avisos.Add("nenhuma movimentação reconhecida no extrato");
        }

        return new OfxDocument(Instituicao, conta, "BRL", saldoFinal, normal, respondeu,
            transacoes, avisos);
    }

    /// <summary>
    /// Os totais impressos no cabeçalho do extrato, e quantos dias não fecham
    /// com as linhas lidas.
    /// </summary>
    public sealed record Resumo(decimal? SaldoInicial, decimal? Rendimento, decimal? TotalEntradas,
                                decimal? TotalSaidas, decimal? SaldoFinal, int BlocosQueNaoFecham);
}
