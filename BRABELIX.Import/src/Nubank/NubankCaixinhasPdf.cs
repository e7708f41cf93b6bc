using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.B3;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Nubank;

/// <summary>
/// Extrato de rendimentos das caixinhas do Nubank: cada caixinha sai no seu
/// bloco de produto, com a aplicação, o resgate e o saldo no fim do período.
///
/// O rendimento do mês não é lançado: a posição no fim do período entra como
/// um aporte `POSICAO` por caixinha, e a diferença é o rendimento.
/// </summary>
public static class NubankCaixinhasPdf
{
    private static readonly Regex RxPeriodo = new(@"Per[íi]odo:\s*(\d{2}) (\p{L}{3}) (\d{4}) a (\d{2}) (\p{L}{3}) (\d{4})", RegexOptions.Compiled);
    private static readonly Regex RxSaldoFinal = new(@"Saldo no final do per[íi]odo:\s*(R\$\s*[\d.,]+)", RegexOptions.Compiled);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Os títulos das seções, como o banco os escreve; só as concluídas dão linhas de caixinha.
    private static readonly Regex RxConcluidas = new(@"^Transa[çc][õo]es\sconclu[íi]das$", RegexOptions.Compiled);
    private static readonly Regex RxEmProcessamento = new(@"^Transa[çc][õo]es\sem\sprocessamento$", RegexOptions.Compiled);

    /// <summary>
    /// The statement is recognised only if it has the title, the word Caixinhas, and at least one
    /// column reading exactly the completed-transactions heading.
    /// </summary>
    public static bool EhExtrato(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Contem("Extrato de Rendimentos"))
        && linhas.Any(l => l.Contem("Caixinhas"))
        && linhas.Any(l => l.Colunas.Any(c => RxConcluidas.IsMatch(c.Texto.Trim())));

    public static IReadOnlyList<LinhaB3> Ler(IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        var m = linhas.Select(l => RxPeriodo.Match(l.Texto)).FirstOrDefault(m => m.Success);
        // The due date is the period's end: groups 4–6 are the final day, month abbreviation and
        // year.
        var vencimento = m is null ? null : LeituraDoPdf.DataIso(m.Groups[6].Value,
            ValorDoPdf.Mes(m.Groups[5].Value).ToString("00"), m.Groups[4].Value);
        if (vencimento is null)
            erros.Add("o extrato das caixinhas não diz o período («Período: dd MMM aaaa a dd MMM aaaa»)");

        var resultado = new List<LinhaB3>();
        var ids = new ExtratoDeArquivo.Contador("nucx");
        int ordem = 0;
        string? produto = null;
        bool concluidas = false;
        // Keeps only the first end-of-period balance per product, so a repeated block footer adds
        // no second position.
        var posicaoPor = new HashSet<string>(StringComparer.Ordinal);
        var posicoes = new List<(string Produto, decimal Total)>();

        // Borda das linhas pela legenda do cabeçalho: os valores ficam nas
        // colunas da direita; a descrição é o que sobra à esquerda.
        double ColunaX(List<(double X, string V)> cols, string n) => cols.First(c => c.V == n).X;
        // Zero means no header has been read yet; lines before the first header in a completed
        // section are skipped.
        double rend = 0, bruto = 0;
        double xIr = 0, xIof = 0, xLiquido = 0;

        for (int p = 0; p < linhas.Count; p++)
        {
            var l = linhas[p];
            var cols = l.Colunas.Select(c => (c.X, V: c.Texto.Trim())).ToList();
            if (cols.Count == 0) continue;
            var primeiro = cols[0].V;

            // A seção «Transações em processamento» repete o cabeçalho «Data Tipo de transação
            // Instituição Valor bruto IR IOF Saldo Líquido»; só as linhas das transações
            // concluídas entram, e cada cabeçalho delas reensina as colunas.

            IEnumerable<string> Descricao(LinhaDeTexto o) => o.Colunas.Where(c =>
                c.X > 80 && c.X < rend - 20).Select(c => c.Texto.Trim());
            // The amount of a RENDIMENTO line sits between the Rendimento and Valor bruto columns,
            // with a 30-point slack on each side.
            bool NaFaixaDoValor((double X, string V) c) => c.X > rend - 30 && c.X < bruto - 30 && ValorDoPdf.Parece(c.V);
            // Takes the first value-like cell within 45 points of the column's x; null when none
            // is close enough.
            decimal? ValorPerto(double x) => cols.Where(c => Math.Abs(c.X - x) < 45 && ValorDoPdf.Parece(c.V))
                                          .Select(c => ValorDoPdf.Ler(c.V)).FirstOrDefault();

            // «cols[0].V» e não «l.Texto»: a mesma linha traz o saldo no final do período.
            if (RxConcluidas.IsMatch(primeiro)) { concluidas = true;
                // O rodapé do bloco diz quanto o produto guarda ao fim do período.
                var saldo = RxSaldoFinal.Match(l.Texto);
                // A position needs the balance, a known product and a period; without the period
                // no POSICAO date exists.
                if (saldo.Success && ValorDoPdf.Ler(saldo.Groups[1].Value) is { } s && produto is not null && vencimento is not null && posicaoPor.Add(produto))
                    posicoes.Add((produto!, s)); }
            else if (RxEmProcessamento.IsMatch(primeiro)) concluidas = false;
            else if (primeiro == "Instituição" && p > 0 && linhas[p - 1].Colunas.Count == 1)
                produto = linhas[p - 1].Colunas[0].Texto.Trim();
            else if (concluidas)
            {
                // Each header re-reads the x positions, since pages may lay the columns out
                // differently; all five labels must be present or First throws.
                if (primeiro == "Data" && cols.Any(c => c.V == "Valor bruto"))
                { rend = ColunaX(cols, "Rendimento"); bruto = ColunaX(cols, "Valor bruto");
                    xIr = ColunaX(cols, "IR"); xIof = ColunaX(cols, "IOF"); xLiquido = ColunaX(cols, "Saldo Líquido");
                    continue; }
                var data = ValorDoPdf.Data(primeiro);
                if (data is null || bruto == 0) continue;
                // O tipo da transação pode quebrar em mais de uma linha: junta-se o
                // texto das linhas da mesma página a até 8 pontos de altura.
                var tipo = string.Join(" ", linhas.Where(o => o.Pagina == l.Pagina && Math.Abs(o.Y - l.Y) <= 8)
                    .SelectMany(Descricao));
                var valor = cols.Where(NaFaixaDoValor).Select(c => ValorDoPdf.Ler(c.V)).FirstOrDefault();
                decimal? xBruto = ValorPerto(bruto), ir = ValorPerto(xIr), iof = ValorPerto(xIof), liquido = ValorPerto(xLiquido);
                var t = tipo.ToUpperInvariant();

                if (t.StartsWith("RENDIMENTO"))
                    // Só posição: o rendimento é a diferença entre a posição
                    // informada e o que sai das aplicações e resgates.
                    resultado.Add(Caixinha(data, "Caixinha · rendimento do mês", DestinoB3.Ignorado, valor.GetValueOrDefault(),
                        "rendimento do mês: o BRABELIX o lança pela diferença quando a caixinha zera, e a posição informada já o contém", "RENDIMENTO", "Credito"));
                else if (xBruto is null) erros.Add("«" + l.Texto + "»: o valor bruto é ilegível; a linha ficou de fora");
                else if (t.StartsWith("RESGATE"))
                {
                    // Only checked when the net value is readable; missing IR or IOF count as
                    // zero.
                    if (liquido is { } d && !ValorDoPdf.Fecha(xBruto.Value - ir.GetValueOrDefault() - iof.GetValueOrDefault(), d))
                        erros.Add("o resgate de " + Vocabulario.DataDoDominio.ParaTela(data) + " não fecha (o bruto menos o IR e o IOF diferente do líquido); confira antes de gravar");
                    resultado.Add(Caixinha(data, "Caixinha · resgate", DestinoB3.ResgateAplicacao, xBruto.Value, "", "RESGATE", "Credito"));
                    // IR and IOF are recorded only when strictly positive.
                    if (ir is > 0) resultado.Add(Caixinha(data, "Caixinha · IR retido no resgate", DestinoB3.IrAplicacao, ir.Value, "", "IR", "Credito"));
                    if (iof is > 0) resultado.Add(Caixinha(data, "Caixinha · IOF retido no resgate", DestinoB3.Ignorado, iof.Value, "IOF retido: a aplicação não o registra (o dinheiro dele já é a diferença na conta)", "IOF", "Credito"));
                }
                else if (t.Contains("APLICA")) resultado.Add(Caixinha(data, "Caixinha · aplicação", DestinoB3.AporteAplicacao, xBruto.Value, "", "APLICACAO", "Debito"));
                else resultado.Add(Caixinha(data, "Caixinha · " + tipo, DestinoB3.Ignorado, xBruto.Value, "«" + tipo + "»: o BRABELIX não importa este movimento da caixinha", "OUTRO " + t, "Credito"));
            }
        }

        // Um aporte `POSICAO` por produto, no saldo do fim do período; o diário
        // ajusta-se pela diferença.
        foreach (var o in posicoes) { produto = o.Produto;
            // vencimento is non-null here because positions are only added when it was found.
            resultado.Add(Caixinha(vencimento!, "Caixinha · posição informada (saldo no final do período)", DestinoB3.PosicaoAplicacao, o.Total, "", "POSICAO", "Credito")); }

        // An empty result is expected when the statement says nothing was invested; produto is set
        // by the position loop, so a seen block with no rows is not an error.
        if (produto is null && resultado.Count == 0 &&
            !linhas.Any(l => l.Contem("não possuía nenhum valor investido")))
            erros.Add("nenhuma caixinha reconhecida no extrato");

        return resultado;

        LinhaB3 Caixinha(string data, string mov, DestinoB3 destino, decimal valor, string motivo,
            string sufixo, string entradaSaida) =>
            new(data, entradaSaida, mov, "Caixinha Nubank · " + produto!, "Caixinha Nubank · " + produto!,
                "Nubank", null, null, valor, destino, motivo,
                ids.Id(data, sufixo, "Caixinha Nubank · " + produto!, valor.ToString(Inv)), ordem--)
                { TipoDaAplicacao = "rdb" };
    }
}
