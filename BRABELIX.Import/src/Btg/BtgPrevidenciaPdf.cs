namespace BRABELIX.Import.Btg;

using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.B3;
using BRABELIX.Import.Itau;
using BRABELIX.Import.Pdf;

/// <summary>
/// Extrato de previdência do BTG Pactual Vida em PDF. Lê as MOVIMENTAÇÕES NO PERÍODO de cada fundo
/// do certificado. O saldo bruto final vira a posição informada e os resgates viram retorno de
/// capital. As contribuições, aportes e portabilidades viram aportes, e o resto fica de fora com o
/// motivo. O IMPOSTO DE RENDA do período vai para o único resgate do arquivo ou é rateado pelos
/// resgates na proporção do valor bruto. Confere se saldos e cotas fecham. Com um único fundo, a
/// posição passa a ser o saldo líquido que o certificado informa.
/// </summary>
public static class BtgPrevidenciaPdf
{
    /// <summary>Os extratos do BTG Pactual Vida em PDF: o modelo tem os dois títulos e o nome.</summary>
    public static bool EhExtrato(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Contem("Extrato de Previdência")) &&
        linhas.Any(l => l.Contem("BTG Pactual Vida")) &&
        linhas.Any(l => l.Contem("MOVIMENTAÇÕES NO PERÍODO"));

    /// <summary>VGBL/PGBL do «Tipo de Produto»; <c>null</c> se o texto não diz (não chuta).</summary>
    public static string? PlanoDoTexto(string tipo)
    {
        // A null text is treated as empty and yields null.
        var t = (tipo ?? "").ToUpperInvariant();
        return t.Contains("VGBL") ? "vgbl" : t.Contains("PGBL") ? "pgbl" : null;
    }

    /// <summary>Progressivo/regressivo do «Regime Tributário»; <c>null</c> se o texto não diz.</summary>
    public static string? RegimeDoTexto(string regime)
    {
        var t = (regime ?? "").ToUpperInvariant();
        // Regressive is tested first, and only a text naming neither yields null.
        return t.Contains("REGRESSIV") ? "regressivo" : t.Contains("PROGRESSIV") ? "progressivo" : null;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Cotas do extrato: milhar com ponto, vírgula e até 10 decimais, negativas com «-»; null se o
    // texto não é uma cota.
    private static decimal? Cotas(string t)
    {
        // Example: «-1.234,5678901234» reads as -1234,5678901234. A number without a decimal comma
        // is not shares.
        var m = Regex.Match(t.Trim(), @"^(-)?(\d{1,3}(?:\.\d{3})*),(\d{1,10})$");
        return !m.Success || LeituraDoPdf.Br(m.Groups[2].Value + "," + m.Groups[3].Value) is not { } j
            ? null
            : m.Groups[1].Success ? -j : j;
    }

    // Nota de cada resgate quando o IR do extrato é rateado entre eles.
    public static string NotaDoRateio(decimal total, int resgates) =>
        $"IR do período rateado pelos resgates: o extrato só informa o total do período ({ValorDoPdf.Br(total)}) para os " +
        $"{resgates} resgates, e o BRABELIX o dividiu na proporção do valor bruto de cada um. É uma estimativa, não o imposto de cada resgate: confira com o informe da seguradora";

    // O IR do período rateado pelos resgates na proporção do valor bruto (em duas casas, e o último
    // fica com a sobra); sem valor bruto, em partes iguais.
    public static IReadOnlyList<(LinhaB3 Linha, decimal Imposto)> Rateio(
        IReadOnlyList<LinhaB3> resgates, decimal total)
    {
        // Withdrawals with no value count as zero. When every value is missing or zero, the sum is
        // zero and the split falls back to equal parts.
        var soma = resgates.Sum(r => r.Valor ?? 0m);
        var partes = new List<(LinhaB3, decimal)>();
        decimal atribuido = 0;
        // An empty list returns no shares, so nothing of the total is assigned.
        for (int k = 0; k < resgates.Count; k++)
        {
            var r = resgates[k];
            // The last withdrawal gets the total minus what was already assigned, so the shares
            // always add up to the total exactly. For example, 10,00 split over three equal
            // withdrawals gives 3,33, 3,33 and 3,34.
            var parte = k == resgates.Count - 1 ? total - atribuido
                : soma == 0 ? Math.Round(total / resgates.Count, 2, MidpointRounding.AwayFromZero)
                : Math.Round(total * (r.Valor ?? 0m) / soma, 2, MidpointRounding.AwayFromZero);
            atribuido += parte;
            partes.Add((r, parte));
        }
        return partes;
    }

    // Os três valores do certificado somados pelas linhas da tabela de «Valor Líquido» e «Valor IR»
    // (até 12 linhas abaixo do cabeçalho): a quarta coluna do fim, a penúltima e a última.
    // null se o extrato não traz a tabela ou nenhuma linha dela.
    public static (decimal ComIr, decimal Liquido, decimal Imposto)? LiquidoDoCertificado(
        IReadOnlyList<LinhaDeTexto> linhas)
    {
        int g = -1;
        for (int k = 0; k < linhas.Count; k++)
            if (linhas[k].Colunas.Any(c => c.Item2.Trim() == "Valor Líquido") &&
                linhas[k].Colunas.Any(c => c.Item2.Trim() == "Valor IR")) { g = k; break; }
        if (g < 0) return null;
        decimal ComIr = 0, Liquido = 0, Imposto = 0;
        bool achou = false;
        // Only the 12 lines right below the header are searched.
        for (int m = g + 1; m < linhas.Count && m <= g + 12; m++)
        {
            var c = linhas[m].Colunas.Select(x => x.Item2.Trim()).ToList();
            // A single column that is not a value, such as a wrapped label, is skipped without
            // ending the table.
            if (c.Count == 1 && !ValorDoPdf.Parece(c[0])) continue;
            // sem as sete colunas a tabela ainda não começou ou já acabou; um valor ilegível a encerra
            if (c.Count < 7) { if (achou) break; else continue; }
            // One unreadable value ends the table. Rows already summed are kept.
            if (ValorDoPdf.Ler(c[c.Count - 1]) is not { } alBruta) break;
            if (ValorDoPdf.Ler(c[c.Count - 2]) is not { } liq) break;
            if (ValorDoPdf.Ler(c[c.Count - 4]) is not { } cb) break;
            ComIr += cb;
            Liquido += liq;
            Imposto += alBruta;
            achou = true;
        }
        return achou ? (ComIr, Liquido, Imposto) : null;
    }

    public static IReadOnlyList<LinhaB3> Ler(IReadOnlyList<LinhaDeTexto> linhas, List<string> erros) =>
        Ler(linhas, erros, out _);

    public static IReadOnlyList<LinhaB3> Ler(
        IReadOnlyList<LinhaDeTexto> linhas, List<string> erros, out Resumo resumo)
    {
        string? certificado = Cbr("Nº Certificado");
        string? tipoTxt = Cbr("Tipo de Produto");
        string? regimeTxt = Cbr("Regime Tributário");
        string? cpf = Cbr("CPF") is { } d ? new string(d.Where(char.IsAsciiDigit).ToArray()) : null;
        // A CPF is kept only with exactly 11 digits after dropping every other character.
        if (cpf is { Length: not 11 }) cpf = null;

        // o início do período: a primeira data depois de «Período:»
        string? inicio = null;
        foreach (var l in linhas)
        {
            var t = l.Texto;
            int i = t.IndexOf("Período:", StringComparison.Ordinal);
            if (i < 0) continue;
            // The 8 skips the length of «Período:». The date is the first word after it.
            var data = ValorDoPdf.Data(t[(i + 8)..].Trim().Split(' ')[0]);
            if (data != null) { inicio = data; break; }
        }

        var saida = new List<LinhaB3>();
        var ids = new ExtratoDeArquivo.Contador("btgprev");
        string? fundo = null;
        decimal? saldoIni = null, saldoFim = null, cotasIni = null, cotasFim = null;
        decimal rendimento = 0, movLiq = 0, cotasMov = 0;
        var resgates = new List<int>();                 // índices dos resgates (o IR pode precisar ir a todos)
        bool noMovimento = false;
        // Each row takes the next lower order, so rows keep the sequence in which they were added.
        int ordem = 0;
        foreach (var l in linhas)
        {
            var c = l.Colunas.Select(x => x.Item2.Trim()).ToList();
            if (c.Count == 0) continue;
            if (c[0] == "MOVIMENTAÇÕES NO PERÍODO") { noMovimento = true; continue; }
            // Leaving the section here stops the fee summary that follows from being read as
            // movements.
            if (c[0].StartsWith("RESUMO DE ENCARGOS", StringComparison.Ordinal)) noMovimento = false;
            if (!noMovimento) continue;
            if (c[0] == "Fundo de Investimento" && c.Count > 1) { fundo = c[1]; continue; }
            if (c[0] == "Data") continue;
            var iso = ValorDoPdf.Data(c[0]);
            // The history sits at index 1 when the first column is a date, otherwise at index 0.
            int ex = iso != null ? 1 : 0;
            if (ex >= c.Count) continue;
            var id = c[ex];                                  // «Histórico»: depois da data, ou a primeira coluna

            // O valor é a última coluna; com ao menos quatro colunas depois do histórico, a penúltima
            // traz as cotas do movimento e a antepenúltima as do saldo.
            var valor = ValorDoPdf.Ler(c[^1]);
            // Shares are read only with at least four columns after the history. With fewer, both
            // stay null and the row adds nothing to cotasMov.
            var cotasLinha = c.Count >= ex + 5 ? Cotas(c[^2]) : null;
            var cotasSaldo = c.Count >= ex + 5 ? Cotas(c[^3]) : null;
            // This test must come before the «Saldo Bruto Final» test below. That prefix also
            // matches the certificate line, which would otherwise overwrite the fund's final
            // balance.
            if (id.StartsWith("Saldo Bruto Final do Certificado", StringComparison.OrdinalIgnoreCase)) continue;
            if (id.StartsWith("Saldo Bruto Inicial", StringComparison.OrdinalIgnoreCase)) { saldoIni = valor is { } vi ? (saldoIni ?? 0m) + vi : saldoIni; cotasIni = cotasLinha is { } ci ? (cotasIni ?? 0m) + ci : cotasIni; continue; }
            if (id.StartsWith("Saldo Bruto Final", StringComparison.OrdinalIgnoreCase))
            {
                saldoFim = valor is { } vf ? (saldoFim ?? 0m) + vf : saldoFim;
                cotasFim = cotasLinha is { } cf ? (cotasFim ?? 0m) + cf : cotasFim;
                // o saldo final do fundo é a posição informada
                if (valor is { } pf && iso != null && fundo != null)
                    saida.Add(new LinhaB3(iso, "Credito", "Previdência · posição informada (saldo bruto)",
                                          Cbs(), Cbs(), "BTG Pactual", cotasLinha, cotasSaldo, pf,
                                          DestinoB3.PosicaoAplicacao, "", ids.Id(iso, "POSICAO", Cbs(), pf.ToString(Inv)),
                                          ordem--)
                              { TipoDaAplicacao = "previdencia", EhPrevidencia = true });

                continue;
            }
            // Income is summed with no date required, and an unreadable value adds zero.
            if (id.StartsWith("Rendimento", StringComparison.OrdinalIgnoreCase)) { rendimento += valor ?? 0m; continue; }

            // Only rows with both a date and a value reach here. All of them, ignored ones
            // included, count toward the balance check below.
            if (valor is not { } amt || iso == null) { erros.Add($"«{l.Texto}»: data ou valor ilegível; a linha ficou de fora"); continue; }
            movLiq += amt;
            cotasMov += cotasLinha ?? 0m;
            {
            var a = id.ToUpperInvariant();
            // A withdrawal is negative in the statement. It is stored as a positive value and
            // positive shares.
            if (amt < 0 && a.Contains("RESGATE"))
            {
                // The index is taken before Add, so it points at the withdrawal row being added.
                resgates.Add(saida.Count);
                saida.Add(new LinhaB3(iso, "Credito", "Previdência · " + id, Cbs(), Cbs(), "BTG Pactual",
                    cotasLinha is { } cta ? Math.Abs(cta) : null, cotasSaldo, Math.Abs(amt), DestinoB3.ResgateAplicacao,
                    "", ids.Id(iso, a, Cbs(), Math.Abs(amt).ToString(Inv), "resgate"), ordem--)
                { TipoDaAplicacao = "previdencia", EhPrevidencia = true });
                continue;
            }
            if (amt > 0 && (a.Contains("CONTRIBUI") || a.Contains("APORTE") || a.Contains("PORTABILIDADE")))
            {
                saida.Add(new LinhaB3(iso, "Debito", "Previdência · " + id, Cbs(), Cbs(), "BTG Pactual",
                    cotasLinha, cotasSaldo, amt, DestinoB3.AporteAplicacao, "", ids.Id(iso, a, Cbs(), amt.ToString(Inv), "aporte"), ordem--)
                { TipoDaAplicacao = "previdencia", EhPrevidencia = true });
                continue;
            }
            // Any other movement is kept, marked as ignored with the reason, so the user sees it
            // instead of losing it.
            saida.Add(new LinhaB3(iso, amt >= 0 ? "Credito" : "Debito", "Previdência · " + id,
                Cbs(), Cbs(), "BTG Pactual", cotasLinha, cotasSaldo, Math.Abs(amt), DestinoB3.Ignorado,
                $"«{id}»: o BRABELIX não importa este movimento de previdência", ids.Id(iso, a, Cbs(), amt.ToString(Inv), "fora"), ordem--)
                { TipoDaAplicacao = "previdencia", EhPrevidencia = true });
            }
        }

        decimal ir = 0;
        foreach (var l in linhas)
        {
            var c = l.Colunas.Select(x => x.Item2.Trim()).ToList();
            // Only the first «IMPOSTO DE RENDA» row whose last column reads as a value counts.
            if (c.Count >= 2 && c[0] == "IMPOSTO DE RENDA" && ValorDoPdf.Ler(c[^1]) is { } v) { ir = v; break; }
        }
        if (ir > 0 && resgates.Count == 1)
        {
            // um único resgate no arquivo: o IR do período é dele
            var r = saida[resgates[0]];
            // The IR row copies the withdrawal row, so it keeps its date, shares and account and
            // changes only what is listed.
            saida.Add(r with
            {
                Destino = DestinoB3.IrAplicacao, Valor = ir,
                Movimentacao = "Previdência · imposto de renda retido no resgate",
                IdExterno = ids.Id(r.DataIso, "IR", Cbs(), ir.ToString(Inv), "ir"), Ordem = ordem--
            });
        }
        else if (ir > 0 && resgates.Count > 1)
        {
            // mais de um resgate: o IR do período é rateado por eles na proporção do valor bruto,
            // sinalizado com o total e a conta
            foreach (var (r, ir1) in Rateio(resgates.Select(i => saida[i]).ToList(), ir).Where(x => x.Imposto > 0))
                saida.Add(r with
                {
                    Destino = DestinoB3.IrAplicacao, Valor = ir1,
                    Movimentacao = "Previdência · imposto de renda do período rateado pelos resgates",
                    Motivo = NotaDoRateio(ir, resgates.Count),
                    IdExterno = ids.Id(r.DataIso, "IR", Cbs(), ir1.ToString(Inv), "ir-rateado"),
                    Ordem = ordem--
                });
        }
        else if (ir > 0)
        {
            // Tax with no withdrawal in the file yields no row, only this message.
            erros.Add($"o extrato diz {ValorDoPdf.Br(ir)} de imposto de renda no período e nenhum resgate: o imposto não foi ligado a um resgate — informe-o no plano");
        }
        // O valor do certificado entra na posição só com uma ÚNICA posição cujo bruto fecha com o
        // bruto do certificado; com mais de uma, cada posição fica pelo saldo bruto, com a nota.
        if (LiquidoDoCertificado(linhas) is (var brutoComIr, var liquido, _))
        {
            // The index is kept so that the position can be replaced in place in saida.
            var pos = saida.Select((l, i) => (l, i)).Where(x => x.l.Destino == DestinoB3.PosicaoAplicacao).ToList();
            // The net value replaces the gross only for a single position whose gross matches the
            // certificate's, and only when the value read is positive and no greater than the
            // gross.
            if (pos.Count == 1 && pos[0].l.Valor is { } bruto && ValorDoPdf.Fecha(brutoComIr, bruto)
                && liquido > 0 && liquido <= bruto)
            {
                var (l0, i0) = pos[0];
                saida[i0] = l0 with
                {
                    Valor = liquido, ValorBruto = bruto, Movimentacao = "Previdência · posição informada (saldo líquido)",
                    Motivo = ItauPosicaoPdf.NotaDosDoisSaldos(bruto, liquido) + ", pela alíquota que a seguradora informa"
                };
            }
            else if (pos.Count > 1)
                for (int i = 0; i < pos.Count; i++)
                    saida[pos[i].i] = pos[i].l with
                    {
                        Motivo = "o extrato dá o saldo líquido do certificado inteiro, não o de cada fundo: a posição fica pelo saldo bruto"
                    };
        }
        // Shares carry up to 10 decimals, so they must match to within 0,000001.
        if (cotasIni is decimal cIni && cotasFim is decimal cFim
            && Math.Abs(cIni + cotasMov - cFim) > 0.000001m)
            erros.Add("as cotas lidas não fecham o extrato (as iniciais mais as movimentadas diferentes das finais); confira antes de gravar");
        if (saldoIni is decimal si && saldoFim is decimal sf
            && !ValorDoPdf.Fecha(si + movLiq + rendimento, sf))
        {
            // A gap of up to 0,011 is treated as rounding of the stated income and reported as a
            // notice. Larger gaps are reported as a mismatch.
            if (Math.Abs(sf - (si + movLiq + rendimento)) <= 0.011m)
                erros.Add($"o saldo inicial mais os movimentos e o rendimento do extrato dá {ValorDoPdf.Br(si + movLiq + rendimento)}, e o saldo final é {ValorDoPdf.Br(sf)}: o rendimento do extrato vem arredondado (as cotas fecham); a posição gravada é a do saldo final");
            else
                erros.Add($"as movimentações lidas não fecham o extrato: o saldo inicial ({ValorDoPdf.Br(si)}) mais os movimentos e o rendimento diferente do saldo final ({ValorDoPdf.Br(sf)}); confira antes de gravar");
        }
        if (fundo == null) erros.Add("o extrato não diz o fundo do plano («Fundo de Investimento»)");
        if (saida.Count == 0) erros.Add("nenhuma movimentação reconhecida no extrato de previdência");
        resumo = new Resumo(certificado, tipoTxt, saldoIni, saldoFim, rendimento, movLiq, ir,
                            cotasIni, cotasFim, cotasMov, regimeTxt);
        // Ficha do plano em todas as linhas, quando o extrato diz se é PGBL ou VGBL.
        if (PlanoDoTexto(tipoTxt ?? "") is { } plano)
            for (int i = 0; i < saida.Count; i++)
                saida[i] = saida[i] with
                {
                    PlanoDaPrevidencia = plano, RegimeDaPrevidencia = RegimeDoTexto(regimeTxt ?? ""),
                    CpfDoParticipante = cpf, SaldoInicialDoPlano = saldoIni, InicioDoPeriodo = inicio
                };
        return saida;

        string? Cbr(string rotulo)                            // o valor fica na linha de baixo do rótulo
        {
            for (int i = 0; i + 1 < linhas.Count; i++)
            {
                var cab = linhas[i].Colunas;
                // o rótulo fica numa linha e o valor na de baixo, na mesma coluna
                int kk = cab.ToList().FindIndex(c => c.Item2.Trim() == rotulo);
                if (kk < 0) continue;
                var x = cab[kk].Item1;
                // The value cell is the first one within 20 units horizontally of the label.
                var cel = linhas[i + 1].Colunas.FirstOrDefault(c => Math.Abs(c.Item1 - x) < 20);
                // An empty cell moves on to the next occurrence of the label.
                if (cel.Item2 is { Length: > 0 } v) return v.Trim();
            }
            return null;
        }
        // Local function evaluated on each call, so the account name uses the fund read most
        // recently. Rows of each fund carry their own fund, and the IR rows carry the last one
        // read.
        string Cbs() => "Previdência " + certificado + "/" + fundo;
    }

    public sealed record Resumo(
        string? Certificado, string? Tipo, decimal? SaldoInicial, decimal? SaldoFinal, decimal Rendimento,
        decimal Movimentos, decimal ImpostoDeRenda, decimal? CotasIniciais, decimal? CotasFinais,
        decimal CotasMovimentadas, string? Regime = null);
}
