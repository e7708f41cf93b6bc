using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Itau
{
    /// <summary>
    /// O extrato mensal da conta corrente do Itaú, em tabela:
    /// data · descrição · entradas · saídas · saldo.
    ///
    /// Estas conferências provam o que o próprio extrato diz:
    ///   · o saldo anterior mais as movimentações fecha no saldo final do mês;
    ///   · as entradas e as saídas do mês dão no «Total entradas / Total saídas»
    ///     do resumo;
    ///   · a aplicação automática do começo, menos as aplicações e os resgates do
    ///     mês, dá a aplicação automática do fim.
    ///
    /// As linhas «Apl Aplic Aut» e «Res Aplic Aut» entram como movimentações, mas
    /// são contadas à parte das entradas e das saídas.
    /// </summary>
    public static class ItauExtratoPdf
    {
        public const string Instituicao = "0341";

        private static readonly Regex RxCabecalho = new Regex(@"ag\s*(\d{3,5})\s*cc\s*(\d{3,7}-\d)\s*(jan|fev|mar|abr|mai|jun|jul|ago|set|out|nov|dez)\s*(\d{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RxDia = new Regex(@"^\d{2}/\d{2}$", RegexOptions.Compiled);

        /// <summary>
        /// A data no fim de um texto que ficou à esquerda da coluna da data.
        /// </summary>
        private static readonly Regex RxDiaNoFim = new Regex(@"\D(\d{2}/\d{2})$", RegexOptions.Compiled);
        /// <summary>
        /// A aplicação e o resgate automáticos: o dinheiro que vai para a aplicação
        /// e volta dela.
        /// </summary>
        private static readonly Regex RxVaiEVolta = new Regex(@"^(Apl|Res)\s+Aplic\s+Aut\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// O que o extrato diz de si, guardado aqui porque o <see cref="OfxDocument"/>
        /// não tem por que carregar saldos que a conferência de dentro da leitura já usa.
        /// </summary>
        public sealed record Resumo(
            decimal? SaldoAnterior,
            decimal? SaldoFinal,
            decimal? TotalEntradas,
            decimal? TotalSaidas,
            int VaiEVoltaDaAplicacao,
            int LinhasDeSaldo)
        {
            /// <summary>
            /// O saldo com a aplicação menos o saldo da conta, no começo e no fim do mês.
            /// </summary>
            public decimal? AplicacaoAutomaticaNoInicio { get; init; }
            public decimal? AplicacaoAutomaticaNoFim { get; init; }
        }

        /// <summary>
        /// O «Extrato Mensal» do Itaú: o título, o cabeçalho «ag … cc … mês ano» e a
        /// tabela «data · entradas R$ · saídas R$ · saldo».
        /// </summary>
        public static bool EhExtrato(IReadOnlyList<LinhaDeTexto> linhas)
        {
            return linhas.Any(l => l.Contem("extratomensal") || l.Contem("extrato mensal"))
                && linhas.Any(l => RxCabecalho.IsMatch(l.Texto))
                && linhas.Any(EhCabecalhoDaTabela);
        }

        private static bool EhCabecalhoDaTabela(LinhaDeTexto l) =>
            l.Colunas.Any(c => c.Texto.Trim() == "data")
            && l.Colunas.Any(c => c.Texto.Trim().StartsWith("entradas R$", StringComparison.Ordinal))
            && l.Colunas.Any(c => c.Texto.Trim().StartsWith("saídas R$", StringComparison.Ordinal))
            && l.Colunas.Any(c => c.Texto.Trim().StartsWith("saldo", StringComparison.Ordinal));

        public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo)
            => Ler(linhas, nomeArquivo, out _);

        public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo, out Resumo resumo)
        {
            var pendencias = new List<string>();

            var cab = linhas.Select(l => RxCabecalho.Match(l.Texto)).FirstOrDefault(m => m.Success);
            if (cab is null)
            {
                // Without the header line neither the month nor the account is known, so nothing
                // is read and the only pendency says so.
                resumo = new Resumo(null, null, null, null, 0, 0);
                return new OfxDocument(Instituicao, null, "BRL", null, null, null, Array.Empty<OfxTransacao>(),
                    new[] { "o extrato não diz o mês («ag 9999 cc 99999-9 mar 2026»)" });
            }

            // The account id joins the branch and the account number with the check digit, without
            // the hyphen.
            string cc = cab.Groups[1].Value + cab.Groups[2].Value.Replace("-", "");
            int mes = ValorDoPdf.Mes(cab.Groups[3].Value);
            // An unreadable year becomes 0, which stops the read, because the dates and the end of
            // month both depend on it.
            int ano = LeituraDoPdf.Ano(cab.Groups[4].Value) ?? 0;
            if (ano == 0)
            {
                resumo = new Resumo(null, null, null, null, 0, 0);
                return new OfxDocument(Instituicao, cc, "BRL", null, null, null, Array.Empty<OfxTransacao>(),
                    new[] { "o ano do extrato é ilegível «" + cab.Groups[4].Value + "»" });
            }

            // Os saldos com a aplicação (começo e fim) e os totais de entradas e saídas.
            decimal? comAplicacaoNoInicio = null, comAplicacaoNoFim = null;
            decimal? totalEntradas = null, totalSaidas = null;
            for (int n = 0; n < linhas.Count; n++)
            {
                var l = linhas[n];
                // The first line mentioning the account-plus-investment balance gives the start
                // and end figures, in that order, from its first two numeric columns.
                if (comAplicacaoNoInicio is null && l.Colunas.Any(c => c.Texto.Contains("Conta Corrente e Aplica", StringComparison.Ordinal)))
                {
                    var valores = l.Colunas.Select(c => ValorDoPdf.Ler(c.Texto)).Where(v => v.HasValue).ToList();
                    if (valores.Count >= 2) { comAplicacaoNoInicio = valores[0]; comAplicacaoNoFim = valores[1]; }
                }
                if (totalEntradas is null && l.Colunas.Any(c => c.Texto.Replace(" ", "") == "totalentradas"))
                {
                    // The totals are searched for in the next three lines after the "total
                    // entradas" label, taking the first line with at least two R$ values.
                    for (int j = n + 1; j < Math.Min(linhas.Count, n + 4); j++)
                    {
                        var valores = linhas[j].Colunas
                            .Where(c => c.Texto.Contains("R$", StringComparison.Ordinal))
                            .Select(c => ValorDoPdf.Ler(c.Texto))
                            .Where(v => v.HasValue).ToList();
                        if (valores.Count >= 2) { totalEntradas = valores[0]; totalSaidas = valores[1]; break; }
                    }
                }
            }

            var transacoes = new List<OfxTransacao>();
            var contador = new BRABELIX.Import.Btg.ExtratoDeArquivo.Contador("itaucc");
            decimal? saldoLido = null, fim = null;
            string saldoEm = null;
            int vaiEVolta = 0, linhasDeSaldo = 0;
            decimal somaEntradas = 0, somaSaidas = 0, somaVaiEVolta = 0;

            double xData = 0, xEntradas = 0, xSaidas = 0, xSaldo = 0;
            bool naTabela = false, parouADeTabela = false;
            string dataDaLinhaDeCima = null;
            int paginaDaTabela = -1;

            foreach (var l in linhas)
            {
                if (parouADeTabela) break;

                if (EhCabecalhoDaTabela(l))
                {
                    // A tabela recomeça a cada cabeçalho.
                    xData = Alinhamento(l, t => t == "data");
                    xEntradas = Alinhamento(l, t => t.StartsWith("entradas R$", StringComparison.Ordinal));
                    xSaidas = Alinhamento(l, t => t.StartsWith("saídas R$", StringComparison.Ordinal));
                    xSaldo = Alinhamento(l, t => t.StartsWith("saldo", StringComparison.Ordinal));
                    naTabela = true;
                    paginaDaTabela = l.Pagina;
                    continue;
                }
                if (!naTabela) continue;
                // A page change without a new header ends the table, so footers and summaries on
                // later pages are not mistaken for rows.
                if (l.Pagina != paginaDaTabela) { naTabela = false; continue; }

                var numeros = l.Colunas.Where(c => c.X >= xData - 15).ToList();
                // A date glued to the end of text left of the date column (more than 15 left of
                // it) is recovered here, so rows whose date was merged into a neighbouring
                // fragment still get one.
                string dataDoFim = l.Colunas.Where(c => c.X < xData - 15)
                    .Select(c => RxDiaNoFim.Match(c.Texto.Trim()))
                    .Where(m => m.Success).Select(m => m.Groups[1].Value)
                    .FirstOrDefault();
                if (numeros.Count == 0) continue;

                var texto = new List<string>();
                decimal? entradaLida = null, saidaLida = null, saldoDaLinha = null;
                bool colunaIlegivel = false;
                // The column cut-offs sit 8 units right of the midpoint between header anchors, so
                // a value whose right edge drifts slightly past the midpoint still lands in the
                // left column. Example: entradas at 300 and saídas at 380 give a cut at 348.
                double corteEntradas = (xEntradas + xSaidas) / 2 + 8;
                double corteSaidas = (xSaidas + xSaldo) / 2 + 8;
                foreach (var (x, t) in numeros)
                {
                    string s = t.Trim();
                    // A dd/mm token near the date column only counts as the row's date while no
                    // description text has been collected, so a date inside a description stays
                    // part of it.
                    if (texto.Count == 0 && x < xData + 30 && RxDia.IsMatch(s)) { dataDoFim = s; continue; }
                    // Anything that does not look like a number, or sits 25 or more left of the
                    // entradas anchor, is treated as description text, even if it parses as a
                    // number.
                    if (!ValorDoPdf.Parece(s) || x <= xEntradas - 25) { texto.Add(s); continue; }

                    decimal? v = ValorDoPdf.Ler(s);
                    // An unparseable number is remembered rather than dropped, so the row is
                    // reported and left out instead of being imported with a missing amount.
                    if (v is null) { colunaIlegivel = true; continue; }
                    if (x >= corteSaidas) saldoDaLinha = v;
                    else if (x >= corteEntradas) saidaLida = ValorDoPdf.TemMenosAtras(s) ? v : v is null ? null : -v;
                    else entradaLida = v;
                }
                // Rows without their own date inherit the last date seen, because the statement
                // prints the day only on the first row of each day; this carries across pages and
                // table restarts.
                if (dataDoFim is not null) dataDaLinhaDeCima = dataDoFim;

                string descricaoLivre = Regex.Replace(string.Join(" ", texto), @"\s+", " ").Trim();
                // Rows with neither text nor any amount are spacing and are skipped silently.
                if (descricaoLivre.Length == 0 && entradaLida is null && saidaLida is null && saldoDaLinha is null) continue;

                if (descricaoLivre.StartsWith("Saldo anterior", StringComparison.OrdinalIgnoreCase))
                {
                    saldoLido = saldoDaLinha;
                    if (dataDaLinhaDeCima is not null) saldoEm = ValorDoPdf.DiaMes(dataDaLinhaDeCima, mes, ano);
                    continue;
                }
                if (descricaoLivre.Equals("Saldo final", StringComparison.OrdinalIgnoreCase))
                {
                    fim = saldoDaLinha;
                    // "Saldo final" ends the table, so anything printed after it is never read as
                    // a movement.
                    parouADeTabela = true;
                    continue;
                }
                if (colunaIlegivel)
                {
                    pendencias.Add($"p.{l.Pagina + 1} «{l.Texto}»: valor ilegível; a linha ficou de fora");
                    continue;
                }
                if (entradaLida is null && saidaLida is null)
                {
                    // Balance-only rows are counted but produce no transaction.
                    if (saldoDaLinha is not null) linhasDeSaldo++;   // uma linha só de saldo
                    continue;
                }

                bool volta = RxVaiEVolta.IsMatch(descricaoLivre);
                if (volta) vaiEVolta++;

                string data = dataDaLinhaDeCima is null ? null : ValorDoPdf.DiaMes(dataDaLinhaDeCima, mes, ano);
                if (data is null) { pendencias.Add($"p.{l.Pagina + 1} «{l.Texto}»: a linha não tem data legível; ficou de fora"); continue; }
                // A row with both entrada and saída is ambiguous and is left out with a pendency,
                // not split.
                if (entradaLida is not null && saidaLida is not null)
                { pendencias.Add($"p.{l.Pagina + 1} «{l.Texto}»: entrada e saída na mesma linha; ficou de fora"); continue; }

                // At least one of the two amounts is non-null here, because rows with neither were
                // skipped above.
                decimal valor = entradaLida ?? saidaLida!.Value;
                transacoes.Add(new OfxTransacao(
                    valor >= 0 ? "CREDIT" : "DEBIT",
                    data, valor,
                    contador.Id(data, descricaoLivre.ToUpperInvariant(), BRABELIX.Import.Btg.ExtratoDeArquivo.Dinheiro(valor)),
                    descricaoLivre));
                // Auto-investment moves go into the transaction list but are summed apart, so they
                // stay out of the entradas/saídas totals checked against the summary.
                if (volta) somaVaiEVolta += valor;
                else if (valor >= 0) somaEntradas += valor; else somaSaidas += valor;
            }

            string fimIso = BRABELIX.Import.Btg.ExtratoDeArquivo.Iso(new DateTime(ano, mes, DateTime.DaysInMonth(ano, mes)));

            // A aplicação automática: o saldo com a aplicação menos o saldo da conta,
            // no começo e no fim do mês.
            decimal? inicio = comAplicacaoNoInicio is null || saldoLido is null
                ? null : comAplicacaoNoInicio.Value - saldoLido.Value;
            decimal? faltamNoFim = comAplicacaoNoFim is null || fim is null
                ? null : comAplicacaoNoFim.Value - fim.Value;
            // When the table has no opening or closing row, the balances with investment stand in
            // for them, and the investment amounts stay null.
            if (saldoLido is null) saldoLido = comAplicacaoNoInicio;
            if (fim is null) fim = comAplicacaoNoFim;

            resumo = new Resumo(saldoLido, fim, totalEntradas, totalSaidas, vaiEVolta, linhasDeSaldo)
            {
                AplicacaoAutomaticaNoInicio = inicio,
                AplicacaoAutomaticaNoFim = faltamNoFim,
            };

            // Conferência: o que o mês começou com mais o que entrou e o que saiu, dá no
            // saldo do fim do mês — o próprio extrato diz isso.
            decimal bruto = transacoes.Sum(t => t.Valor);
            // If the balance check fails, the totals check is skipped, so only one of the two
            // pendencies is reported.
            if (saldoLido is not null && fim is not null && !ValorDoPdf.Fecha(saldoLido.Value + bruto, fim.Value))
                pendencias.Add($"as movimentações lidas não fecham o extrato: o saldo anterior ({ValorDoPdf.Br(saldoLido.Value)}) mais as movimentações ({ValorDoPdf.Br(bruto)}) dá {ValorDoPdf.Br(saldoLido.Value + bruto)}, e o saldo final é {ValorDoPdf.Br(fim.Value)}; confira antes de gravar");
            else if (totalEntradas is not null && totalSaidas is not null
                && (!ValorDoPdf.Fecha(somaEntradas, totalEntradas.Value) || !ValorDoPdf.Fecha(-somaSaidas, Math.Abs(totalSaidas.Value))))
                pendencias.Add("as entradas e as saídas lidas não dão os totais do resumo do extrato; confira antes de gravar");

            // A aplicação automática do começo, menos as aplicações e os resgates do
            // mês, dá a do fim.
            if (inicio is not null && faltamNoFim is not null && !ValorDoPdf.Fecha(inicio.Value - somaVaiEVolta, faltamNoFim.Value))
                pendencias.Add($"a aplicação automática não fecha: {ValorDoPdf.Br(inicio.Value)} no começo, {ValorDoPdf.Br(-somaVaiEVolta)} de aplicações e resgates, e {ValorDoPdf.Br(faltamNoFim.Value)} no fim; confira antes de gravar");

            if (saldoLido is null) pendencias.Add("o extrato não diz o saldo anterior: a conferência das movimentações não foi feita");
            // A month with no movements is not flagged when the opening and closing balances
            // agree, since an empty statement is then consistent.
            if (transacoes.Count == 0 && pendencias.Count == 0 && !(saldoLido is not null && fim is not null && ValorDoPdf.Fecha(saldoLido.Value, fim.Value)))
                pendencias.Add("nenhuma movimentação reconhecida no extrato («data · descrição · entradas · saídas · saldo»)");

            return new OfxDocument(Instituicao, cc, "BRL", fim, saldoEm, fimIso, transacoes, pendencias)
            {
                // O que o OFX não tem campo para dizer: a aplicação automática no
                // começo e no fim do mês.
                AplicacaoAutomatica = inicio is null && faltamNoFim is null ? null
                    : new AplicacaoAutomaticaDoArquivo(saldoEm, inicio, fimIso, faltamNoFim),
            };
        }

        private static double Alinhamento(LinhaDeTexto l, Func<string, bool> p)
            => l.Colunas.First(c => p(c.Texto.Trim())).X;
    }
}
