using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;
using BRABELIX.Vocabulario;

namespace BRABELIX.Import.Avenue;

/// <summary>O extrato da conta em dólares do Avenue Banking, lido a partir das linhas de texto
/// do PDF (<c>LinhaDeTexto</c>).
///
/// O sinal pode vir EMBUTIDO no valor («US$ -15.00», «US$ -12.86»); quando não vem, sai do
/// saldo acumulado da linha comparado com o saldo anterior. A aritmética do resumo (saldo
/// inicial, depósitos, retiradas e saldo final) confere a leitura — se não fecha, o extrato
/// traz aviso (Princ. III).</summary>
public static class AvenueBankingPdf
{
    public const string Instituicao = "AVENUE-BANKING";

    private static readonly string[] Meses =
        { "janeiro", "fevereiro", "março", "abril", "maio", "junho",
          "julho", "agosto", "setembro", "outubro", "novembro", "dezembro" };

    private static readonly Regex RxPeriodo = new(
        @"Per[íi]odo\s*(\p{L}+)\s*(\d{4})\s*\((\d{2})/(\d{2})\s*-\s*(\d{2})/(\d{2})\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RxValor = new(@"^([+-])?\s*US\$\s*([+-])?\s*(\d{1,3}(?:[.,]\d{3})*[.,]\d{2})$", RegexOptions.Compiled);
    private static readonly Regex RxData = new(@"^(\d{2})/(\d{2})(?:/(\d{4}))?$", RegexOptions.Compiled);

    private static readonly Regex RxCartao = new(@"^(?:\*+\s*)?(\d{4})$", RegexOptions.Compiled);

    private static readonly Regex RxHistorico = new(@"^Hist[óo]rico\sde\stransa[çc][õo]es\sliquidadas$", RegexOptions.Compiled);
    private static readonly Regex RxSemTransacoes = new(@"^Sem\stransa[çc][õo]es$", RegexOptions.Compiled);

    /// <summary>O extrato do Avenue Banking: o título «Resumo da atividade da conta em dólares»
    /// e o cabeçalho da tabela de histórico.</summary>
    public static bool EhExtrato(IReadOnlyList<LinhaDeTexto> linhas)
    {
        return linhas.Any(l => l.Contem("Resumo da atividade da conta em dólares"))
               && linhas.Any(EhHistorico);
    }

    private static bool EhHistorico(LinhaDeTexto l)
    {
        return l.Colunas.Any(c => RxHistorico.IsMatch(c.Texto.Trim()));
    }

    /// <summary>Lê o extrato já com a movimentação e os três totais do resumo; o saldo final do
    /// resumo é o fecho (Princ. III).</summary>
    public static OfxDocument Ler(IReadOnlyList<LinhaDeTexto> linhas, string nomeArquivo)
    {
        var avisos = new List<string>();

        var conta = linhas.Select(l => Depois(l, "Nº conta")).FirstOrDefault(v => v is not null);
        var resumo = LerResumo(linhas);
        var (inicial, depositos, retiradas, final) = resumo;

        // O período do cabeçalho → as datas dos extremos do OFX; os meses do extrato servem
        // para preencher o ano das datas de liquidação («09/03»), que não o trazem.
        string? inicio = null, fim = null;
        var ano = 0;
        var mesDoExtrato = 0;
        // Merges the « | » column separators so the pattern can see the period as one sentence.
        var periodo = linhas.Select(l => RxPeriodo.Match(l.Texto.Replace(" | ", " "))).FirstOrDefault(m => m.Success);
        if (periodo is not null)
        {
            ano = int.Parse(periodo.Groups[2].Value, CultureInfo.InvariantCulture);
            // A month name not in the list gives 0, and then no year from the past is assumed for
            // the dates.
            mesDoExtrato = Array.IndexOf(
                Meses,
                periodo.Groups[1].Value.ToLowerInvariant())
                + 1;
            inicio = DataIso(periodo.Groups[3].Value, periodo.Groups[4].Value, null, ano, mesDoExtrato);
            fim = DataIso(periodo.Groups[5].Value, periodo.Groups[6].Value, null, ano, mesDoExtrato);
        }
        else
            avisos.Add("o extrato não diz o período («Período Março 2026 (01/03 - 31/03)»)");

        var linhasBrutas = new List<Linha>();
        var semTransacoes = linhas.Any(l => l.Colunas.Any(c => RxSemTransacoes.IsMatch(c.Texto.Trim())));

        // O histórico: linhas depois do cabeçalho «Histórico de transações liquidadas» (e a
        // página seguinte volta a trazer o cabeçalho).
        var emHistorico = false;
        LinhaDeTexto? comoultima = null;
        foreach (var l in linhas)
        {
            if (EhHistorico(l))
            {
                emHistorico = true;
                // The header repeats on each page; clearing the last row keeps a description from
                // being glued across the page break.
                comoultima = null;
                continue;
            }
            if (!emHistorico || l.Colunas.Count == 0) continue;

            var celulas = l.Colunas.Select(c => c.Texto.Trim()).ToList();

            // A data de liquidação abre a linha; o que não começa por uma data é a descrição
            // da linha de cima quebrada em mais de uma linha do PDF, que se cola no lançamento
            // de cima.
            var mLiq = RxData.Match(celulas[0]);
            // A row also counts as a continuation when it starts with a date-like cell to the
            // right of 150 pixels; only a date in the left column opens an entry.
            if (!mLiq.Success || l.Colunas[0].X > 150)
            {
                if (comoultima is not null && linhasBrutas.Count > 0 && l.Pagina == comoultima.Pagina)
                {
                    var queda = comoultima.Y - l.Y;
                    // A descrição de cima continua logo abaixo, à direita dos 150 pixels, e
                    // não traz quantias consigo.
                    if (queda > 0 && queda <= 12
                        && !celulas.Any(t => RxValor.IsMatch(t)) && l.Colunas[0].X > 150)
                    {
                        linhasBrutas[^1] = linhasBrutas[^1] with
                        {
                            Descricao = (linhasBrutas[^1].Descricao + " " + string.Join(" ", celulas)).Trim(),
                        };
                        continue;
                    }
                }
                comoultima = null;
                continue;
            }

            var liquidacao = DataIso(mLiq.Groups[1].Value, mLiq.Groups[2].Value, mLiq.Groups[3].Value, ano, mesDoExtrato);
            var indice = 1;
            string? transacao = null;
            if (indice < celulas.Count && RxData.Match(celulas[indice]) is { Success: true } mTrans)
            {
                transacao = DataIso(mTrans.Groups[1].Value, mTrans.Groups[2].Value, mTrans.Groups[3].Value, ano, mesDoExtrato);
                indice++;
            }

            // As quantias do fim da fileira: a primeira é o valor e a seguinte o saldo; entre
            // a descrição e as quantias pode vir o cartão final em quatro dígitos.
            if (celulas.Skip(indice).Any(t => RxValor.IsMatch(t) && Valor(t) is null))
            {
                avisos.Add($"p.{l.Pagina + 1} «{l.Texto}»: data ou valor ilegível");
                comoultima = null;
                continue;
            }
            var quantias = new List<(decimal Valor, int? Sinal)>();
            var limite = celulas.Count;
            // Amounts are read from right to left while the cells parse as money; the first amount
            // is the value and the second is the balance, and any amount further left is ignored.
            while (limite > indice && Valor(celulas[limite - 1]) is { } v)
            {
                quantias.Insert(0, v);
                limite--;
            }
            string? cartao = null;
            var descricao = new List<string>();
            for (var i = indice; i < limite; i++)
            {
                // Only the first four-digit cell counts as the card; a second one stays in the
                // description.
                if (cartao is null && RxCartao.Match(celulas[i]) is { Success: true } mCartao)
                {
                    cartao = mCartao.Groups[1].Value;
                    continue;
                }
                if (celulas[i] != "-") descricao.Add(celulas[i]);
            }

            if (liquidacao is null || quantias.Count == 0)
            {
                avisos.Add($"p.{l.Pagina + 1} «{l.Texto}»: data ou valor ilegível");
                comoultima = null;
                continue;
            }
            var (valor, sinal) = quantias[0];
            // The balance takes the sign written in it, or positive when it has none.
            decimal? saldo = quantias.Count > 1 ? quantias[1].Valor * (quantias[1].Sinal ?? 1) : null;
            linhasBrutas.Add(new Linha(
                liquidacao, transacao, string.Join(" ", descricao), cartao, valor,
                sinal, saldo, l.Pagina));
            comoultima = l;
        }

        // Saldo acumulado na ordem das linhas — a conferência do sinal quando o valor não o
        // traz (Princ. III).
        var transacoes = new List<OfxTransacao>();
        var ids = new ExtratoDeArquivo.Contador("avebank");
        decimal? acumulado = inicial;
        foreach (var bruta in linhasBrutas)
        {
            var sinal = bruta.Sinal;
            if (sinal is null && bruta.Saldo is { } saldo)
            {
                // The sign is inferred only when the balance moved by exactly this amount (within
                // half a cent): for a previous balance of 100.00, an amount of 15.00 and a row
                // balance of 85.00, the row becomes -15.00. A zero amount never gets a sign, since
                // the balance would not move.
                if (acumulado is { } antes
                    && Math.Abs(Math.Abs(saldo - antes) - bruta.ValorAbs) < 0.005m
                    && bruta.ValorAbs != 0)
                    sinal = saldo >= antes ? 1 : -1;
            }
            // The row's balance becomes the reference for the next row even when it did not fit,
            // so a single bad row does not knock out the inference for the rows after it.
            if (bruta.Saldo is { } s) acumulado = s;
            if (sinal is null)
            {
                avisos.Add($"{DataDoDominio.ParaTela(bruta.LiquidacaoIso)} «{bruta.Descricao}»: o extrato não diz se a movimentação é entrada ou saída; a linha ficou de fora");
                // The reference moves to this row's balance, which may be null; from there on,
                // rows without a balance cannot infer a sign until a row with a balance appears.
                acumulado = bruta.Saldo;
                continue;
            }

            // With no balance on the row, the running balance is carried forward by hand, so the
            // next row can still be compared.
            if (bruta.Saldo is null && acumulado is { } a) acumulado = a + sinal.Value * bruta.ValorAbs;

            var valor = sinal.Value * bruta.ValorAbs;
            var memo = bruta.Cartao is null ? bruta.Descricao : $"{bruta.Descricao} (cartão final {bruta.Cartao})";
            transacoes.Add(new OfxTransacao(
                valor >= 0 ? "CREDIT" : "DEBIT", bruta.LiquidacaoIso, valor,
                ids.Id(bruta.LiquidacaoIso, bruta.TransacaoIso ?? "", bruta.Cartao ?? "",
                    bruta.Descricao.ToUpperInvariant(), ExtratoDeArquivo.Dinheiro(valor)), memo, null,
                null, null, null, null, null));
        }

        // The reconciliation only runs when there is no earlier warning; with a warning, the
        // totals would disagree anyway.
        if (avisos.Count == 0 && !Confere(
            inicial, depositos, retiradas, final, transacoes.Select(t => t.Valor)))
            avisos.Add("as movimentações lidas não fecham o extrato (saldo inicial mais movimentações "
                       + "diferente do saldo final, ou os depósitos e as retiradas do resumo diferentes das linhas); confira antes de gravar");
        // An empty statement only warns when the PDF does not say «Sem transações».
        if (linhasBrutas.Count == 0 && !semTransacoes) avisos.Add("nenhuma movimentação reconhecida no extrato");
        return new OfxDocument(
            Instituicao, conta, "USD", final, inicio, fim, transacoes, avisos);
    }

    /// <summary>O fecho do extrato: o saldo inicial mais a soma dos valores dá o saldo final;
    /// os depósitos do resumo são a soma dos valores positivos e as retiradas a dos negativos.
    /// Qualquer diferença torna a leitura improvável (Princ. III).</summary>
    public static bool Confere(
        decimal? inicial, decimal? depositos, decimal? retiradas, decimal? final, IEnumerable<decimal> valores)
    {
        var lista = valores.ToList();
        // A half-cent tolerance absorbs rounding; a missing total just skips its own check.
        if (inicial is { } a && final is { } f
            && Math.Abs(a + lista.Sum() - f) >= 0.005m) return false;
        // Deposits and withdrawals are compared in absolute value, so the summary can bring them
        // with or without a sign.
        if (depositos is { } d && Math.Abs(lista.Where(x => x > 0).Sum() - Math.Abs(d)) >= 0.005m) return false;
        if (retiradas is { } r && Math.Abs(lista.Where(x => x < 0).Sum() + Math.Abs(r)) >= 0.005m) return false;
        return true;
    }

    /// <summary>Os totais do resumo do extrato (<c>Saldo inicial</c>, <c>Depósitos</c>,
    /// <c>Retiradas</c>, <c>Saldo final</c>); cada um é o valor À DIREITA do rótulo na mesma
    /// linha do PDF.</summary>
    public static (decimal? Inicial, decimal? Depositos, decimal? Retiradas, decimal? Final) LerResumo(
        IReadOnlyList<LinhaDeTexto> linhas)
    {
        return (Resumo(linhas, "Saldo inicial"), Resumo(linhas, "Depósitos"), Resumo(linhas, "Retiradas"), Resumo(linhas, "Saldo final"));
    }

    /// <summary>O rótulo é uma coluna própria na mesma linha do PDF que o valor: o valor é a
    /// célula seguinte àquela na fileira.</summary>
    private static decimal? Resumo(IReadOnlyList<LinhaDeTexto> linhas, string rotulo)
    {
        foreach (var l in linhas)
        {
            // The label has to be a whole cell, exactly equal after trimming; the first line with
            // a readable value wins.
            var iRotulo = l.Colunas.ToList().FindIndex(c => c.Texto.Trim() == rotulo);
            if (iRotulo < 0 || iRotulo + 1 >= l.Colunas.Count) continue;
            // A summary value without a sign counts as positive.
            if (Valor(l.Colunas[iRotulo + 1].Texto.Trim()) is { } v) return v.Valor * (v.Sinal ?? 1);
        }
        return null;
    }

    /// <summary>A célula de texto à direita do rótulo, na mesma fileira (o número da conta na
    /// linha <c>Nº conta</c>).</summary>
    private static string? Depois(LinhaDeTexto l, string rotulo)
    {
        var iRotulo = l.Colunas.ToList().FindIndex(c => c.Texto.Trim() == rotulo);
        if (iRotulo < 0 || iRotulo + 1 >= l.Colunas.Count) return null;
        return l.Colunas[iRotulo + 1].Texto.Trim();
    }

    /// <summary>Uma quantia <c>US$ ±9.999,99</c> — o sinal, quando vem, fica antes ou depois de
    /// <c>US$</c>: «US$ -15.00», «-US$ 15.00», «US$ 1,344.90», «US$ +3.093,18».</summary>
    private static (decimal Valor, int? Sinal)? Valor(string t)
    {
        var m = RxValor.Match(t.Trim());
        if (!m.Success) return null;
        var numero = m.Groups[3].Value;
        // The decimal separator is the third character from the end: «3.093,18» is read in the
        // Brazilian format and «1,344.90» in the invariant one, after the commas are dropped.
        var valor = numero[^3] == ','
            ? LeituraDoPdf.Br(numero)
            : LeituraDoPdf.Invariante(numero.Replace(",", ""));
        if (valor is null) return null;
        // A sign before «US$» wins over one after it; with neither, the sign stays null and is
        // taken from the balance.
        var sinalTexto = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : null;
        return (valor.Value, sinalTexto is null ? null : sinalTexto == "-" ? -1 : 1);
    }

    /// <summary><c>09/03</c> com o ano do período (o anterior se a data passa do mês do extrato,
    /// de dezembro para janeiro); <c>03/03/2026</c> com o ano próprio.</summary>
    private static string? DataIso(string dd, string mm, string? aaaa, int ano, int mesDoExtrato)
    {
        var dia = int.Parse(dd, CultureInfo.InvariantCulture);
        var mes = int.Parse(mm, CultureInfo.InvariantCulture);
        var anoData = aaaa is { Length: 4 } ? int.Parse(aaaa, CultureInfo.InvariantCulture)
            : ano == 0 ? 0 : mesDoExtrato > 0 && mes > mesDoExtrato ? ano - 1 : ano;
        // Days and months that do not exist, such as 30/02, give null instead of throwing.
        if (anoData < 1900 || anoData > 2100 || mes is < 1 or > 12 || dia is < 1 || dia > DateTime.DaysInMonth(anoData, mes))
            return null;
        return $"{anoData:0000}-{mes:00}-{dia:00}";
    }

    /// <summary>Uma linha de movimentação: a liquidação, a transação (a data da compra quando
    /// vem), a descrição, o cartão final, o valor absoluto, o sinal quando o extrato o declara
    /// (``+``/``−``), o saldo e a página (para colar a descrição de uma segunda linha).</summary>
    private sealed record Linha(
        string LiquidacaoIso, string? TransacaoIso, string Descricao, string? Cartao,
        decimal ValorAbs, int? Sinal, decimal? Saldo, int Pagina);
}
