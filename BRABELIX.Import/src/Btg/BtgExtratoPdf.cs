// Lê o extrato da conta investimento do BTG (PDF) e produz as transações da
// seção "Conta corrente - Movimentação" num documento igual ao do OFX.
//
// Na transação, o sinal do valor diz o lado — CREDIT positivo, DEBIT negativo.
using System.Text.RegularExpressions;
using BRABELIX.Import.B3;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Btg;

public static class BtgExtratoPdf
{
    public static bool EhExtrato(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => RxTitulo.IsMatch(Inteira(l))) && linhas.Any(l => RxSecao.IsMatch(Inteira(l)));

    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo) =>
        Ler(linhas, nomeArquivo, out _);

    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo, out Resumo resumo)
    {
        var erros = new List<string>();
        string? conta = linhas.Select(l => RxConta.Match(Inteira(l))).FirstOrDefault(m => m.Success)?.Groups[1].Value;
        var periodo = linhas.Select(l => RxPeriodo.Match(Inteira(l))).FirstOrDefault(m => m.Success);
        string? dtInicio = periodo is null ? null : ValorDoPdf.Data(periodo.Groups[1].Value);
        string? dtFim = periodo is null ? null : ValorDoPdf.Data(periodo.Groups[2].Value);

        var transacoes = new List<OfxTransacao>();
        var fitids = new ExtratoDeArquivo.Contador("btgci");
        decimal? saldo = null, saldoFinal = null;
        decimal rendimento = 0;

        bool dentro = false;
        double xMov = 0, xSaldo = 0;
        bool cabecalho = false;

        foreach (var linha in linhas)
        {
            var cols = linha.Colunas.Select(c => (c.X, Texto: c.Texto.Trim())).ToList();
            if (cols.Count == 0) continue;
            var inteira = Inteira(linha);

            if (RxSecao.IsMatch(inteira)) { dentro = true; cabecalho = false; continue; }
            if (!dentro) continue;
            // Another "... - Movimentação" or "... - Posição" title ends the section, but only
            // when the first column is not a date, so a history that happens to match the pattern
            // does not close it.
            if (RxOutraSecao.IsMatch(inteira) && ValorDoPdf.Data(cols[0].Texto) is null) { dentro = false; continue; }

            // O cabeçalho da tabela se repete no topo de cada página: ele
            // define as colunas do trecho que vem em seguida.
            if (cols.Any(c => c.Texto.StartsWith("Movimentação R$", StringComparison.Ordinal))
                && cols.Any(c => c.Texto.StartsWith("Saldo", StringComparison.Ordinal)))
            {
                xMov = cols.First(c => c.Texto.StartsWith("Movimentação R$", StringComparison.Ordinal)).X;
                xSaldo = cols.First(c => c.Texto.StartsWith("Saldo", StringComparison.Ordinal)).X;
                cabecalho = true;
                continue;
            }

            // Rows before the first table header are skipped, since without it xMov and xSaldo are
            // still 0 and the columns could not be told apart.
            if (!cabecalho || ValorDoPdf.Data(cols[0].Texto) is not { } data) continue;

            // The history keeps every column left of the movement column, minus a 20-unit margin,
            // plus any text that does not look like a value, so numbers inside the description
            // stay in it.
            var historico = string.Join(" ", cols.Skip(1).Where(c => c.X < xMov - 20 || !ValorDoPdf.Parece(c.Texto))
                .Select(c => c.Texto));
            historico = Regex.Replace(historico, @"\s+", " ").Trim();

            decimal? mov = null, saldoLinha = null;
            bool ilegivel = false;
            foreach (var c in cols.Skip(1))
            {
                if (c.X < xMov - 20 || !ValorDoPdf.Parece(c.Texto)) continue;
                decimal? v = ValorDoPdf.Ler(c.Texto);
                if (v is null) { ilegivel = true; continue; }
                // Positions are read relative to the header: a number left of the midpoint between the
                // movement and "Saldo" header x is the movement, anything further right is the row's
                // running balance.
                if (c.X < (xMov + xSaldo) / 2) mov = v; else saldoLinha = v;
            }

            // As linhas de saldo anterior e de saldo final não viram
            // transação: dão os saldos do resumo.
            if (historico.StartsWith("Saldo Anterior", StringComparison.OrdinalIgnoreCase))
                saldo = saldoLinha;
            else if (historico.StartsWith("Saldo Final", StringComparison.OrdinalIgnoreCase))
            { saldoFinal = saldoLinha; rendimento = mov ?? 0; dentro = false; }
            else if (ilegivel || mov is null)
                erros.Add($"p.{linha.Pagina + 1} «{linha.Texto}»: valor ilegível; a linha ficou de fora");
            else
            {
                string tipo = mov.Value >= 0 ? "CREDIT" : "DEBIT";
                // The id is derived from the date, the upper-cased history and the amount; the
                // counter is what tells apart identical rows on the same day.
                string fitId = fitids.Id(data, historico.ToUpperInvariant(), ExtratoDeArquivo.Dinheiro(mov.Value));
                transacoes.Add(new OfxTransacao(tipo, data, mov.Value, fitId, historico, null, null, null, null, null, null));
            }
        }

        resumo = new Resumo(saldo, saldoFinal, rendimento);

        decimal soma = transacoes.Sum(t => t.Valor);
        // The provisioned yield on the final-balance line is not a transaction, yet it is part of
        // the closing balance, so it enters the check. For example 100,00 + 50,00 + 0,30 has to
        // close against 150,30.
        if (saldo is { } s0 && saldoFinal is { } s1 && !ValorDoPdf.Fecha(s0 + soma + rendimento, s1))
            erros.Add($"as movimentações lidas não fecham o extrato: o saldo anterior ({ValorDoPdf.Br(s0)}) mais as movimentações ({ValorDoPdf.Br(soma)}) diferente do saldo final ({ValorDoPdf.Br(s1)}); confira antes de gravar");

        // An empty result is reported only when no other error already explains it.
        if (transacoes.Count == 0 && erros.Count == 0)
            erros.Add("nenhum lançamento reconhecido na seção «Conta corrente - Movimentação» do extrato");

        return new OfxDocument("208", conta, "BRL", saldoFinal, dtInicio, dtFim, transacoes, erros);
    }

    public sealed record Resumo(decimal? SaldoAnterior, decimal? SaldoFinal, decimal RendimentoProvisionado);

    /// <summary>
    /// Joins the columns into one line and collapses whitespace, so the patterns do not depend on
    /// how the PDF split the text.
    /// </summary>
    static string Inteira(LinhaDeTexto l) =>
        Regex.Replace(string.Join(" ", l.Colunas.Select(c => c.Texto.Trim())), @"\s+", " ");

    static readonly Regex RxTitulo = new(@"Extrato d\w*\s+Cont\w*\s+Investimento", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex RxSecao = new(@"^Cont\w*\s+corrente\s*-\s*Movimenta", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex RxOutraSecao = new(@"^[\p{L} ]+ - (Movimenta|Posi)", RegexOptions.Compiled);
    /// <summary>
    /// The account number has to be alone on the line and at least six digits long.
    /// </summary>
    static readonly Regex RxConta = new(@"^Cont\w*\s+investimento\s+(\d{6,})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex RxPeriodo = new(@"Per[íi]odo de (\d{2}/\d{2}/\d{2,4})\s+(?:a\s+)?(\d{2}/\d{2}/\d{2,4})", RegexOptions.Compiled);

    // --- Seção CriptoAtivos - Movimentação ---------------------------------
    //
    // As operações viram linhas de uma tabela (data, ativo, descrição e as
    // seis colunas de valor), lidas por BtgCripto no formato das linhas da B3.

    static readonly Regex RxSecaoCripto = new(@"^Cript\w*\s*-\s*Movimenta", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex RxTituloDeSecao = new(@"^[\p{L}][\p{L} ]* - \S", RegexOptions.Compiled);
    static readonly Regex RxNumeroOuTraco = new(@"^(-|-?\d{1,3}(\.\d{3})*(,\d+)?|-?\d+(,\d+)?)$", RegexOptions.Compiled);

    static readonly string[] CabecalhoDaCripto = ["Data", "Ativo", "Descrição", "Qtde.", "Preço R$", "Valor Liquido R$", "IR R$", "IOF R$", "Valor Bruto R$"];

    public static bool TemCripto(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => RxSecaoCripto.IsMatch(Inteira(l)));

    /// Lê as operações da seção "CriptoAtivos - Movimentação" e as passa, com
    /// as movimentações da conta corrente do mesmo extrato, a BtgCripto.
    public static IReadOnlyList<LinhaB3> LerCripto(IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        // A primeira linha da tabela é o cabeçalho das colunas.
        var tabela = new List<string[]> { CabecalhoDaCripto };
        bool dentro = false;
        double xHist = double.NaN;
        int pagina = -1;
        bool novaPagina = false;

        foreach (var linha in linhas)
        {
            var cols = linha.Colunas.Select(c => (c.X, Texto: c.Texto.Trim())).Where(c => c.Texto.Length > 0).ToList();
            if (cols.Count == 0) continue;
            var inteira = Inteira(linha);

            if (RxSecaoCripto.IsMatch(inteira)) { dentro = true; pagina = linha.Pagina; novaPagina = false; continue; }
            if (!dentro) continue;

            // Each page change sets the flag, and only a repeated header clears it.
            if (linha.Pagina != pagina) { pagina = linha.Pagina; novaPagina = true; }

            // O título e o período do topo de cada página ficam de fora.
            if (RxTitulo.IsMatch(inteira) || RxPeriodo.IsMatch(inteira)) continue;

            // O cabeçalho da tabela vem no topo de cada página.
            if (cols.Any(c => c.Texto.StartsWith("Qtde", StringComparison.OrdinalIgnoreCase))
                && cols.Any(c => c.Texto.StartsWith("Descri", StringComparison.OrdinalIgnoreCase)))
            { xHist = cols.First(c => c.Texto.StartsWith("Descri", StringComparison.OrdinalIgnoreCase)).X; novaPagina = false; continue; }

            // A page change with no table header right after it means the crypto table has ended,
            // and the rest is some other content.
            if (novaPagina) { dentro = false; continue; }

            string? data = ValorDoPdf.Data(cols[0].Texto);
            if (data is null && RxTituloDeSecao.IsMatch(inteira)) { dentro = false; continue; }
            if (data is null) continue;

            // Cells that are a number or a lone dash are the six value columns, and all the other
            // cells are asset and description text. A row with any other count is rejected rather
            // than shifted.
            var antes = cols.Skip(1).Where(c => !RxNumeroOuTraco.IsMatch(c.Texto)).ToList();
            var depois = cols.Skip(1).Where(c => RxNumeroOuTraco.IsMatch(c.Texto)).Select(c => c.Texto).ToList();
            if (antes.Count == 0 || depois.Count != 6) { erros.Add($"p.{linha.Pagina + 1} «{linha.Texto}»: a linha de cripto não tem o ativo, a descrição e as seis colunas de valor; ela ficou de fora"); continue; }

            // Ativo e descrição se separam pelo x do cabeçalho «Descrição»; sem
            // ele, a última coluna de texto é a descrição.
            double corte = double.IsNaN(xHist) ? antes[^1].X : xHist - 8;
            string ativo = string.Join(" ", antes.Where(c => c.X < corte).Select(c => c.Texto));
            string descricao = string.Join(" ", antes.Where(c => c.X >= corte).Select(c => c.Texto));
            if (ativo.Length == 0 || descricao.Length == 0) { erros.Add($"p.{linha.Pagina + 1} «{linha.Texto}»: a linha de cripto não tem o ativo e a descrição separados; ela ficou de fora"); continue; }

            tabela.Add([DataDaTabela(data), ativo, DescricaoInteira(descricao), .. depois]);
        }

        // Only the header row is present, so no operation was read.
        if (tabela.Count == 1)
        {
            erros.Add("o extrato não tem operações na seção «CriptoAtivos - Movimentação»");
            return [];
        }

        // As movimentações da conta corrente do mesmo extrato acompanham as
        // operações.
        var pagou = Ler(linhas, "extrato.pdf").Transacoes
            .Select(t => new BtgCripto.LinhaDaConta(t.DataIso, t.Memo ?? "", t.Valor)).ToList();
        return BtgCripto.LerLinhas(tabela, pagou, erros, "a seção «CriptoAtivos - Movimentação» do extrato");
    }

    /// <summary>
    /// Turns an ISO date (yyyy-MM-dd) back into dd/MM/yyyy, the date format of the table rows. For
    /// example 2024-03-05 becomes 05/03/2024.
    /// </summary>
    static string DataDaTabela(string iso) => $"{iso[8..10]}/{iso[5..7]}/{iso[0..4]}";

    /// <summary>
    /// Completes the descriptions "Vend" and "Compr" to "Venda" and "Compra"; any other text stays
    /// as it is.
    /// </summary>
    static string DescricaoInteira(string d) => d.Trim() switch
    {
        var t when t.Equals("Vend", StringComparison.OrdinalIgnoreCase) => "Venda",
        var t when t.Equals("Compr", StringComparison.OrdinalIgnoreCase) => "Compra",
        var t => t
    };
}
