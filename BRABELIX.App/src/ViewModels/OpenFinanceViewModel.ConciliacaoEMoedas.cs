/*
 * Reconciles each linked Open Finance account with the balance summed in the local database, and
 * supplies the currency, number, document and institution-name helpers used to match accounts.
 * AtualizarConciliacao rebuilds the detail panel's state from LinhaEmDetalhe: the shared
 * _conciliacaoDoDetalhe pair, the button flags and the explanatory text. The two commands write
 * through ConciliacaoDoOpenFinance and then call AtualizarConciliacao so the panel shows what the
 * database now holds. ConciliarAoFim runs a fixed sequence of passes over the imported accounts
 * and appends one summary line per result or failure to the caller's list. The static helpers are
 * pure, apart from those that take a SqliteConnection and read it.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    // O resultado da conciliação do que está em detalhe (LinhaEmDetalhe): o que o BRABELIX soma
    // hoje sobre a conta vinculada e o saldo que a instituição informa para ela.
    private void AtualizarConciliacao()
    {
        // Everything is cleared before the early returns below, so any return leaves no pair, both
        // buttons off and empty text. The commands depend on _conciliacaoDoDetalhe being null
        // whenever nothing is linked.
        _conciliacaoDoDetalhe = null;
        TemPagamentosSemPerna = false;
        PodeAcertarSaldo = false;
        Conciliacao = "";
        TemHistoricoDesde = false;
        // The month-by-month history is rebuilt on every call and before any early return, so it
        // follows LinhaEmDetalhe even when the row has no link.
        MontarHistoricoMesAMes();
        var linha = LinhaEmDetalhe;
        if (linha == null) return;
        if (linha.Conta is not { } of) return;
        // A local id exists only for an account the import remembered under the key built from the
        // connection and the Open Finance account. Without that id there is nothing to compare,
        // and the method stops with the state cleared above.
        var idPar = Importacao.ContaLembradaDe(ChaveDe(linha.Conexao, of));
        if (idPar is not { } id) return;
        // This pair is what both commands act on, so it must match exactly the account whose text
        // is shown.
        _conciliacaoDoDetalhe = (id, of);
        TemHistoricoDesde = true;

        var servico = new ConciliacaoDoOpenFinance(_conn);
        // noGfp is the local balance summed up to _hojeIso. Every comparison below is made against
        // this figure or against derivatives of it.
        var noGfp       = servico.SaldoAte(id, _hojeIso);
        if (of.EhCartao)
        {
            // These are invoice payments that did not reach the card. Their count drives
            // TemPagamentosSemPerna and the middle sentence of the text.
            var pagCartao = servico.PagamentosSemPerna(id);
            TemPagamentosSemPerna = pagCartao.Count > 0;
            var lendo  = of.LeituraDoSaldo;
            var futuras = servico.ParcelasFuturas(id, _hojeIso);
            // When the reading is known, the button decision compares against daFatura, which the
            // service derives from lendo.
            var daFatura = servico.NoGfp360ParaComparar(id, _hojeIso, lendo);
            // Sem saber o que o saldo da instituição inclui, ele pode bater com o que o BRABELIX
            // soma até hoje ou com isso mais as parcelas a vencer.
            var saldoDaLeitura = lendo == LeituraDoSaldoDoCartao.Desconhecida && futuras != 0m;
            // O botão só aparece quando há o que acertar
            PodeAcertarSaldo = of.Saldo is { } saldoCartao
                && (saldoDaLeitura ? -saldoCartao != noGfp && -saldoCartao != noGfp + futuras
                                   : -saldoCartao != daFatura);
            // The text has three parts in a fixed order: the balance sentence, the payments
            // sentence, and then either the adjustment hint or "confere". The last part reads
            // PodeAcertarSaldo, so that flag must be set before this line. Example with an unknown
            // reading: institution 1000, noGfp -800 and futuras -200 give -1000 == noGfp +
            // futuras, so there is no button and the text ends with "confere".
            Conciliacao = VozDoSaldoDoCartao(noGfp, futuras, of.Saldo, lendo)
                + (pagCartao.Count > 0
                    ? $". {Plural.De(pagCartao.Count, "pagamento de fatura", "pagamentos de fatura")} da conta «{pagCartao[0].Conta}» ({Reais(ConciliacaoDoOpenFinance.TotalDe(pagCartao))}) não chegaram ao cartão: sem eles o cartão soma as compras sem as baixas. «Unir os pagamentos ao cartão» junta cada um (nenhum conta como despesa)."
                    : ". Os pagamentos de fatura das contas desta instituição já estão no cartão.")
                + (PodeAcertarSaldo
                    ? " O que difere vem do começo do que foi trazido (a primeira fatura paga é de compras de antes): «Acertar o saldo pela instituição» lança o saldo inicial informado e o cartão passa a dever o mesmo que a instituição diz."
                    : " · confere.");
            // Card accounts end here, so the bank-account branch below never overwrites their text
            // or flag.
            return;
        }

        // With no balance reported by the institution, Conciliacao stays empty and
        // PodeAcertarSaldo stays false.
        if (of.Saldo is { } saldoInst)
        {
            // Positive means the bank holds more than BRABELIX sums: bank 1,500.00 against 1,200.00
            // gives 300.00.
            var dif = saldoInst - noGfp;
            // Any nonzero difference, of either sign, enables the adjustment.
            PodeAcertarSaldo = dif != 0m;
            // The tail from AlemDoSaldo is appended only when it is non-empty, so it adds no stray
            // space.
            Conciliacao = $"No BRABELIX: {Reais(noGfp)} · na instituição: {Reais(saldoInst)}"
                        + (dif == 0m
                            ? " · confere."
                            : " · diferença de " + Reais(dif) + ": a importação traz o período desde o corte da implantação e o saldo de antes dele ficou de fora. «Acertar o saldo pela instituição» lança o saldo inicial informado e o saldo passa a bater.")
                        + (of.AlemDoSaldo() is { Length: > 0 } nomeAlemDoSaldo ? " " + nomeAlemDoSaldo : "");
        }
    }

    /// <summary>
    /// O que o BRABELIX soma hoje sobre o cartão, com as parcelas a vencer quando houver, posto ao
    /// lado do saldo da instituição conforme a leitura que ela dá dele (fatura atual, limite
    /// utilizado ou desconhecida). Função pura (público: teste).
    /// </summary>
    public static string VozDoSaldoDoCartao(decimal noGfp, decimal futuras,
        decimal? saldoDaInstituicao, LeituraDoSaldoDoCartao leitura)
    {
        // The projected total appears only when installments are pending. Example: noGfp -800 and
        // futuras -200 add a clause showing -1000 and the 200 in installments. With futuras at
        // zero, only the balance up to today is shown.
        var comoChego = futuras != 0 ? $" até hoje e {Reais(noGfp + futuras)} com as parcelas a vencer ({Reais(futuras)})" : "";
        var voz = "No BRABELIX: " + Reais(noGfp) + comoChego;
        // With no institution balance, only the local sentence is returned.
        if (saldoDaInstituicao is not { } inst) return voz;
        // The institution figure is shown negated, the same sign flip AtualizarConciliacao applies
        // when comparing. Each reading adds a note only when the presence or absence of
        // installments makes it relevant. The unknown reading chooses its wording by whether
        // futuras is nonzero.
        return voz + (leitura switch
        {
            LeituraDoSaldoDoCartao.FaturaAtual =>
                " · na instituição, a fatura atual: " + Reais(-inst)
                + ", sem as parcelas a vencer"
                + (futuras != 0 ? " (por isso a comparação é com o BRABELIX até hoje)" : ""),
            LeituraDoSaldoDoCartao.LimiteUtilizado =>
                " · na instituição, o limite utilizado: " + Reais(-inst)
                + ", que inclui as parcelas a vencer"
                + (futuras == 0 ? " (o BRABELIX ainda não tem parcela a vencer lançada neste cartão)" : ""),
            // A instituição não diz o que o saldo dela inclui: o número dela é posto lado a lado.
            _ => futuras != 0
                ? " · na instituição, o que se deve: " + Reais(-inst)
                  + ". A instituição não informou o limite do cartão, e sem ele não dá para saber se esse número conta as parcelas a vencer"
                : " · na instituição, o que se deve hoje: " + Reais(-inst)
        });
    }

    /// <summary>
    /// The command is created once and cached in the backing field. Writability is checked first,
    /// and a failure there stops with a message before anything else. A missing link returns
    /// silently. After a write attempt, AtualizarConciliacao runs whether the write succeeded or
    /// failed. OutOfMemoryException is not caught by the write's handler.
    /// </summary>
    public RelayCommand UnirPagamentosCommand => _cmdUnirPagamentos ??= new RelayCommand(() =>
    {
        (long Id, ContaOfVM Conta) par;
        // As duas partes da conciliação usam o mesmo espelho (MensagemDeErroDaBase), nunca o
        // texto cru do SqliteException.
        try { ExigirEscrita(); }
        catch (Exception erro) { VozDaConciliacao = MensagemDeErroDaBase.Para(erro, "gravação"); return; }
        // Without a linked pair there is nothing to join, so the command returns without touching
        // VozDaConciliacao.
        if (_conciliacaoDoDetalhe is not { } par0) return;
        par = par0;
        try { VozDaConciliacao = new ConciliacaoDoOpenFinance(_conn).UnirPagamentos(par.Id); }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        { VozDaConciliacao = "Não deu para unir: " + MensagemDeErroDaBase.Para(erro, "gravação"); }
        // The refresh runs after a failure too, so the flags and text never describe a state the
        // database no longer holds.
        AtualizarConciliacao();
    });

    /// <summary>
    /// This command has the same shape as UnirPagamentosCommand. It also needs the institution
    /// balance, because that value becomes the initial balance.
    /// </summary>
    public RelayCommand AcertarSaldoCommand => _cmdAcertarSaldo ??= new RelayCommand(() =>
    {
        (long Id, ContaOfVM Conta) par;
        decimal saldo;
        try { ExigirEscrita(); }
        catch (Exception erro) { VozDaConciliacao = MensagemDeErroDaBase.Para(erro, "gravação"); return; }
        // The command needs both a link and a reported balance. Either one missing ends it
        // silently.
        if (_conciliacaoDoDetalhe is not { } par0 || par0.Conta.Saldo is not { } s) return;
        par = par0;
        saldo = s;
        // The date argument here is null. ConciliarAoFim instead passes the day before the stored
        // start when one exists.
        try { VozDaConciliacao = new ConciliacaoDoOpenFinance(_conn).AcertarSaldoInicial(par.Id, saldo, _hojeIso, null, par.Conta.LeituraDoSaldo); }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        { VozDaConciliacao = "Não deu para acertar: " + MensagemDeErroDaBase.Para(erro, "gravação"); }
        AtualizarConciliacao();
    });

    /// <summary>
    /// Há uma aplicação automática ativa, com valor aplicado, ligada a esta conta do Open Finance
    /// por um vínculo «aplicacao» de id «of-auto:{id Open Finance}».
    /// </summary>
    private bool AplicacaoAutomaticaRegistrada(ContaOfVM conta)
        => _conn.ExecuteScalar<long>(
               "SELECT count(*) FROM of_vinculo v JOIN aplicacao_financeira a ON a.id = v.alvo_id "
               + "WHERE v.id_externo=@k AND v.tipo='aplicacao' AND a.ativa=1 "
               + "AND CAST(a.valor_aplicado AS REAL) > 0",
               new { k = "of-auto:" + conta.Id }) > 0;

    /// <summary>
    /// The passes run in this order: join card payments, join loose transfers, apply category rules
    /// to old uncategorized rows, organize card installments, check each account's balance, and
    /// finally settle loans. Each pass, and each account inside the looped passes, has its own
    /// try/catch. A failure adds a line naming the pass, and later passes still run. The balance
    /// pass comes after the joins because the joins change the local sums it compares.
    /// </summary>
    private void ConciliarAoFim(List<(string Titulo, long ContaId, ContaOfVM Conta)> lista, List<string> linhas)
    {
        var conc = new ConciliacaoDoOpenFinance(_conn);
        // Cada linha do resumo leva o nome da conta: com vários cartões, a linha solta não dizia
        // de quem era.
        foreach (var (titulo, id, _) in lista.Where(x => x.Conta.EhCartao))
        {
            try
            {
                // Cards with nothing to join are skipped, so they add no empty summary line.
                if (conc.PagamentosSemPerna(id).Count == 0) continue;
                // UltimasTransferencias is read right after this card's UnirPagamentos call and
                // before the next card's call. Each id gets a review entry keyed to this card's
                // account.
                linhas.Add($"{titulo}: {conc.UnirPagamentos(id)}");
                // Cada transferência unida entra na lista das classificações a conferir
                foreach (var parId in conc.UltimasTransferencias)
                    Tratar("transferencia-unida", $"transf:{parId}",
                        $"{titulo}: pagamento de fatura unido ao cartão (o dinheiro saiu da conta e quitou a fatura) — se não for, desuna",
                        $"conta:{id}", parId);
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                linhas.Add($"{titulo}: a união dos pagamentos não rodou ({MensagemDeErroDaBase.Para(erro, "gravação")})");
            }
        }

        try
        {
            // Loose transfers are handled once for all accounts. Their review entries carry no
            // account key (null).
            var unidas = conc.UnirTransferenciasSoltas();
            if (unidas.Count > 0)
                linhas.Add($"{Plural.De(unidas.Count, "transferência entre contas suas unida", "transferências entre contas suas unidas")} pela data real da instituição («feito em»)");
            foreach (var parId in unidas)
                Tratar("transferencia-unida", $"transf:{parId}",
                    "transferência entre contas suas unida pela data real da instituição («feito em») — se não for, desuna",
                    null, parId);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            linhas.Add($"a união das transferências soltas não rodou ({MensagemDeErroDaBase.Para(erro, "gravação")})");
        }

        try
        {
            // A line is added only when at least one row was classified.
            var sobrescritoaAPartirDaRegra = conc.AplicarRegrasNasLinhasSemCategoria();
            if (sobrescritoaAPartirDaRegra > 0)
                linhas.Add($"{Plural.De(sobrescritoaAPartirDaRegra, "lançamento antigo classificado", "lançamentos antigos classificados")} pela regra que você já ensinou (a mesma descrição, uma categoria só)");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            linhas.Add($"as regras de categoria não rodaram nos lançamentos antigos ({MensagemDeErroDaBase.Para(erro, "gravação")})");
        }

        foreach (var (titulo, id, _) in lista.Where(x => x.Conta.EhCartao))
        {
            try
            {
                // Once Barrado reports true, the loop breaks, so no remaining card is organized,
                // not just the current one.
                if (Barrado(out _)) break;
                // Only a non-empty sentence from Frase is added to the summary.
                var organizadoEsteMes = new ParcelasDoCartao(_conn).Organizar(id, _hojeIso);
                var saltoDoCartao = organizadoEsteMes.Frase(titulo);
                if (saltoDoCartao is { Length: > 0 }) linhas.Add(saltoDoCartao);
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                linhas.Add($"{titulo}: as parcelas do cartão não foram organizadas ({MensagemDeErroDaBase.Para(erro, "gravação")})");
            }
        }

        // O saldo de cada conta, depois que a união dos pagamentos mudou o que o BRABELIX soma
        foreach (var (titulo, id, of) in lista)
        {
            try
            {
                // Accounts without a reported balance are skipped for the whole balance pass,
                // including the card-invoice steps.
                if (of.Saldo is not { } saldoInst) continue;
                // aExcluir can only be true for a non-card account with an automatic applied
                // value. It selects DeixarDentroDoSaldo. The ConferirDepoisDosMovimentos branch
                // requires aExcluir to be false and an applied value above zero, so the two never
                // both run.
                var aExcluir = !of.EhCartao && of.AplicadoAutomaticamente is { } auto
                    && new CaixinhasDaConta(_conn, _hojeIso).SaldoInteiroNaConta(id, of.Id, of.Subtipo, saldoInst, auto);
                if (aExcluir && !Barrado(out _) &&
                    new CaixinhasDaConta(_conn, _hojeIso).DeixarDentroDoSaldo(id, of.Id, saldoInst) is { } saiuCaixinha)
                    linhas.Add($"{titulo}: {saiuCaixinha}");
                if (!aExcluir && !of.EhCartao && of.AplicadoAutomaticamente is { } aplicadoAuto
                    && aplicadoAuto > 0 && !Barrado(out _) &&
                    new CaixinhasDaConta(_conn, _hojeIso).ConferirDepoisDosMovimentos(id, of.Id, aplicadoAuto, saldoInst) is { } conferido)
                    linhas.Add($"{titulo}: {conferido}");
                // O saldo de uma conta com aplicação automática registrada traz o valor aplicado
                // dentro: ele é descontado antes de comparar.
                decimal saldoDaLinha = saldoInst;
                // The discount applies only when aExcluir is false, the applied value is positive,
                // and a matching active application is registered. Example: bank 1,500.00 with
                // 400.00 applied and registered gives saldoAbatido 1,100.00. When aExcluir is
                // true, the full 1,500.00 is used.
                decimal desconto = !aExcluir
                    && of.AplicadoAutomaticamente is { } aplicado2
                    && aplicado2 > 0
                    && AplicacaoAutomaticaRegistrada(of)
                    ? aplicado2 : 0m;
                var saldoAbatido = saldoDaLinha - desconto;

                if (of.EhCartao)
                {
                    // For cards, invoices that came in without detail are replaced by detailed
                    // ones first. Past months are rebuilt from invoice totals only when there is
                    // no initial balance yet and a stored start exists.
                    var porFecho = new FaturaDaInstituicao(_conn);
                    var trocadas = porFecho.TrocarSemDetalhePeloDetalhe(id);
                    if (trocadas > 0)
                        linhas.Add($"{titulo}: {Plural.De(trocadas, "fatura que tinha entrado sem detalhe recebeu as compras", "faturas que tinham entrado sem detalhe receberam as compras")} que a instituição mandou agora (nada em dobro)");
                    // Sem saldo inicial, os meses desde o início guardado que a instituição não
                    // detalhou entram pelo total da fatura
                    if (!conc.TemSaldoInicial(id) && InicioGuardado(id) is { } inicio)
                    {
                        var (faturas, total) = porFecho.MontarPassadoSemDetalhe(id,
                            inicio.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), _hojeIso);
                        if (faturas > 0)
                            linhas.Add($"{titulo}: {Plural.De(faturas, "fatura sem as compras detalhadas entrou", "faturas sem as compras detalhadas entraram")} pelo total "
                                + $"({total.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}), na data do fechamento, como «Compras da fatura de mês/ano, sem detalhe»: a instituição não entregou as compras desses meses");
                    }
                }
                // TemSaldoInicial is queried again here because the card steps above may have run.
                // Late history is absorbed only once an initial balance exists.
                if (conc.TemSaldoInicial(id))
                {
                    var absorvidasTarde = conc.AbsorverHistoricoTardio(id);
                    if (absorvidasTarde is { Length: > 0 }) linhas.Add(absorvidasTarde);
                }
                var leitura = of.LeituraDoSaldo;
                if (of.EhCartao)
                {
                    // When the adjustment is redone and yields text, absorbing card installments
                    // is skipped for this account in this run.
                    var acertado = conc.RefazerAjusteDoSaldo(id, saldoAbatido, _hojeIso, leitura);
                    if (acertado is { Length: > 0 }) linhas.Add(acertado);
                    else if (conc.AbsorverParcelasDoCartao(id, leitura) is { Length: > 0 } absorvidas)
                        linhas.Add(absorvidas);
                }

                // O saldo inicial fica na véspera do início guardado, quando houver
                var dataDoSaldo = InicioGuardado(id)?.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // There are three outcomes. With no initial balance, one is created, dated the day
                // before the stored start (a start on the first of a month gives the last day of
                // the previous month), or with a null date when no start is stored. With an
                // initial balance and zero pending items, the difference from the institution is
                // reported. With pending items, nothing is reported.
                var textoSaldo = !conc.TemSaldoInicial(id)
                    ? conc.AcertarSaldoInicial(id, saldoAbatido, _hojeIso, dataDoSaldo, leitura)
                    : conc.Pendentes(id) == 0
                        ? conc.DiferencaComAInstituicao(id, saldoAbatido, _hojeIso, leitura)
                        : "";
                if (textoSaldo.Length > 0)
                    linhas.Add(textoSaldo);
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                linhas.Add($"{titulo}: a conferência do saldo não rodou ({MensagemDeErroDaBase.Para(erro, "gravação")})");
            }
        }

        try
        {
            // Loans are settled once, after every account's balance has been checked.
            var emprestimos = conc.QuitarEmprestimosPelaConta();
            if (emprestimos.Length > 0)
                linhas.Add(emprestimos);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            linhas.Add($"a conferência dos empréstimos não rodou ({MensagemDeErroDaBase.Para(erro, "gravação")})");
        }
    }

    /// <summary>O código da moeda em maiúsculas; o que não for um código de três letras vale como real.</summary>
    public static string MoedaNormal(string? moeda)
    {
        // Null, blank, wrong-length or non-letter input falls back to "BRL". Example: " usd "
        // becomes "USD", and "US1" becomes "BRL". char.IsLetter also accepts non-ASCII letters.
        var codigo = moeda?.Trim();
        if (codigo is not { Length: 3 } || !codigo.All(char.IsLetter)) return "BRL";
        return codigo.ToUpperInvariant();
    }

    /// <summary>
    /// Both sides are normalized first, so null and "brl" compare equal.
    /// </summary>
    public static bool MesmaMoeda(string? a, string? b) => MoedaNormal(a) == MoedaNormal(b);

    /// <summary>
    /// Unknown codes return the normalized code itself. A null input gives "Real" through the BRL
    /// fallback.
    /// </summary>
    public static string NomeDaMoeda(string? moeda)
    {
        var codigo = MoedaNormal(moeda);
        return codigo switch
        {
            "BRL" => "Real",
            "USD" => "Dólar americano",
            "EUR" => "Euro",
            "GBP" => "Libra esterlina",
            "CAD" => "Dólar canadense",
            "CHF" => "Franco suíço",
            "JPY" => "Iene",
            "AUD" => "Dólar australiano",
            _ => codigo
        };
    }

    /// <summary>
    /// Only three codes have their own wording. Any other code is prefixed with "em ".
    /// </summary>
    public static string EmMoeda(string? moeda)
    {
        var codigo = MoedaNormal(moeda);
        return codigo switch
        {
            "BRL" => "em reais",
            "USD" => "em dólar",
            "EUR" => "em euro",
            _ => "em " + codigo
        };
    }

    /// <summary>
    /// The minus sign goes before the symbol, and the absolute value is formatted with pt-BR
    /// grouping. Example: -1234.5 in USD gives "-US$ 1.234,50". Codes without a symbol show the
    /// code, for example "EUR 10,00".
    /// </summary>
    public static string ValorNaMoeda(decimal valor, string? moeda)
    {
        var codigo = MoedaNormal(moeda);
        var simbolo = codigo switch
        {
            "BRL" => "R$",
            "USD" => "US$",
            _ => codigo
        };
        return (valor < 0m ? "-" : "") + simbolo + " " + Math.Abs(valor).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
    }

    /// <summary>
    /// A missing row or a null column yields null, which MoedaNormal turns into "BRL".
    /// </summary>
    public static string MoedaDaConta(SqliteConnection conn, long contaId)
        => MoedaNormal(conn.ExecuteScalar<string>("SELECT moeda FROM conta WHERE id=@contaId", new { contaId }));

    /// <summary>Por que a conta do BRABELIX não pode receber a conta do Open Finance (moedas diferentes); null quando pode.</summary>
    public static string? RecusaDeMoeda(SqliteConnection conn, long contaId, ContaOfVM conta)
    {
        // Returning null means the link is allowed. Any text returned is shown as the reason for
        // refusal.
        var daConta = MoedaDaConta(conn, contaId);
        if (MesmaMoeda(daConta, conta.Moeda)) return null;
        // When the account id has no row, the placeholder name keeps the message readable.
        var nome = conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@contaId", new { contaId }) ?? "a conta escolhida";
        return $"«{conta.Nome}» é em {NomeDaMoeda(conta.Moeda).ToLowerInvariant()} ({MoedaNormal(conta.Moeda)}) e «{nome}» é em {NomeDaMoeda(daConta).ToLowerInvariant()} ({daConta}): "
             + "uma conta não recebe lançamentos em outra moeda. Escolha uma conta na mesma moeda, ou «Criar e ligar».";
    }

    /// <summary>
    /// A única conta ativa do BRABELIX, do mesmo tipo e moeda, com o mesmo número: para cartão, os
    /// quatro últimos dígitos; para as outras, o número sem zeros à esquerda.
    /// </summary>
    public static long? ContaComOMesmoNumero(SqliteConnection conn, ContaOfVM conta)
    {
        // A Transferencia value with exactly three '/'-separated parts supplies the number from
        // its third part. Otherwise Numero is used. Cards use only the last four digits of Numero.
        var partes = (conta.Transferencia ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string alvo;
        if (!conta.EhCartao)
            alvo = SoDigitos(partes.Length == 3 ? partes[2] : conta.Numero);
        else
        {
            var digitos = SoDigitos(conta.Numero);
            alvo = digitos is { Length: >= 4 } ? digitos.Substring(digitos.Length - 4) : "";
        }
        // Fewer than four digits is too little to identify an account, so no match is attempted.
        if (alvo.Length < 4) return null;
        // For non-card accounts, leading zeros are dropped only after the length check. Example:
        // "0012345" is compared as "12345".
        if (!conta.EhCartao) alvo = alvo.TrimStart('0');

        // All active, unarchived accounts are filtered in memory. Type must agree (card vs. not
        // card), currency must agree, and the stored number needs at least four digits. Cards
        // match by suffix; other accounts match by equality with leading zeros dropped.
        var ids = conn.Query<(long Id, string Numero, string Tipo, string Moeda)>(
                "SELECT id AS Id, numero AS Numero, tipo AS Tipo, moeda AS Moeda FROM conta WHERE ativa=1 AND arquivada_em IS NULL")
            .Where(c => (c.Tipo == "cartao") == conta.EhCartao && MesmaMoeda(c.Moeda, conta.Moeda)
                && SoDigitos(c.Numero) is { Length: >= 4 } numero
                && (conta.EhCartao ? numero.EndsWith(alvo, StringComparison.Ordinal) : numero.TrimStart('0') == alvo))
            .Select(c => c.Id)
            .ToList();
        // Only a single match returns an id. Zero or several matches return null, so an ambiguous
        // number never picks an account.
        return ids.Count == 1 ? ids[0] : null;
    }

    /// <summary>A única pessoa ativa com este CPF (11 dígitos) ou CNPJ (14 dígitos).</summary>
    public static long? DonoPeloDocumento(SqliteConnection conn, string? documento)
    {
        // The document must already be exactly 11 or 14 characters. Its length decides whether it
        // is compared with the digits of the cpf column or the cnpj column.
        if (documento is not { Length: 11 or 14 }) return null;
        var ids = conn.Query<(long Id, string Cpf, string Cnpj)>(
                "SELECT id AS Id, cpf AS Cpf, cnpj AS Cnpj FROM pessoa WHERE estado_ciclo='ativa'")
            .Where(p => SoDigitosDoDocumento(documento.Length == 11 ? p.Cpf : p.Cnpj) == documento)
            .Select(p => p.Id)
            .Distinct()
            .ToList();
        // Duplicate ids are removed first. More than one distinct person with the document gives
        // null.
        return ids.Count == 1 ? ids[0] : null;
    }

    /// <summary>Alguma palavra própria do nome da conta (sem acento, fora as genéricas) aparece no nome do conector.</summary>
    public static bool DaMesmaInstituicao(string nomeDaConta, string? conector)
    {
        // Accents are stripped by decomposing to FormD and dropping nonspacing marks, then the
        // text is uppercased. Example: "Cartão" becomes "CARTAO".
        static string Norma(string s)
            => new string(s.Normalize(NormalizationForm.FormD)
                .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                .ToArray()).ToUpperInvariant();

        var inst = Norma(conector ?? "");
        // An empty or null connector name never matches.
        if (inst.Length == 0) return false;
        string[] genericas =
        {
            "CONTA", "CORRENTE", "CARTAO", "CREDITO", "DEBITO", "BANK", "BANKING", "INVESTIMENTOS", "INVESTIMENTO",
            "EMPRESAS", "MASTERCARD", "VISA", "ELO", "BLACK", "GOLD", "PLATINUM", "INFINITE", "INTERNACIONAL",
            "POUPANCA", "PAGAMENTOS", "DIGITAL"
        };
        // The account name is split on every run of non-alphanumerics. A word counts if it has at
        // least three characters, is not generic, is not a five-letter word starting with BANC,
        // and appears anywhere inside the connector name. The match is a substring, so "ABC"
        // matches inside "ABCD".
        return Regex.Split(Norma(nomeDaConta), "[^A-Z0-9]+")
            .Any(p => p.Length >= 3 && !genericas.Contains(p)
                && (p.Length != 5 || !p.StartsWith("BANC", StringComparison.Ordinal))
                && inst.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>A primeira palavra própria do nome da instituição, sem acento e em maiúsculas.</summary>
    public static string RaizDaInstituicao(string? nome)
    {
        // This uses the same accent removal and uppercasing as Norma in DaMesmaInstituicao.
        var normalizado = new string((nome ?? "").Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            .ToArray()).ToUpperInvariant();
        string[] genericas =
        {
            "EMPRESAS", "EMPRESA", "PJ", "PF", "PERSONNALITE", "UNIBANCO", "BBA", "SA", "S", "A", "BANK",
            "INVESTIMENTOS", "INVESTIMENTO", "PACTUAL", "DIGITAL", "PAGAMENTOS", "IP", "LTDA", "CORRETORA", "DTVM",
            "CONTA", "CORRENTE", "INSTITUICAO", "DE", "DO", "DA"
        };
        // The root is the first non-empty token that is not generic and not a five-letter BANC
        // word. "S" and "A" are listed so the pieces of "S.A." are skipped. A missing root is an
        // empty string.
        var raiz = Regex.Split(normalizado, "[^A-Z0-9]+")
            .FirstOrDefault(x => x.Length > 0 && !genericas.Contains(x)
                && (x.Length != 5 || !x.StartsWith("BANC", StringComparison.Ordinal))) ?? "";
        // Two prefixes collapse to fixed roots, so name variants that share them compare equal.
        if (raiz.StartsWith("ITAU", StringComparison.Ordinal)) return "ITAU";
        if (raiz.StartsWith("BTG", StringComparison.Ordinal)) return "BTG";
        return raiz;
    }

    public static bool MesmaInstituicao(string? a, string? b)
    {
        // An empty root never matches, so two names with no usable word are not the same
        // institution.
        var raiz = RaizDaInstituicao(a);
        return raiz is { Length: > 0 } && raiz == RaizDaInstituicao(b);
    }

    /// <summary>
    /// As duas contas do Open Finance têm o mesmo número: cartões pelos quatro últimos dígitos;
    /// as outras pelo número sem zeros à esquerda e, quando as duas a trazem, pela mesma agência.
    /// </summary>
    public static bool MesmoNumeroNaInstituicao(ContaOfVM a, ContaOfVM b)
    {
        static string[] Partes(ContaOfVM k)
            => (k.Transferencia ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A card and a non-card account are never the same account.
        if (a.EhCartao != b.EhCartao) return false;
        if (a.EhCartao)
        {
            // Cards compare only their last four digits, and each side needs at least four.
            return SoDigitosDaConta(a.Numero) is { Length: >= 4 } digitosA
                && SoDigitosDaConta(b.Numero) is { Length: >= 4 } digitosB
                && digitosA.Substring(digitosA.Length - 4) == digitosB.Substring(digitosB.Length - 4);
        }
        var partesA = Partes(a);
        var partesB = Partes(b);
        var numeroA = SoDigitosDaConta(partesA.Length == 3 ? partesA[2] : a.Numero);
        var numeroB = SoDigitosDaConta(partesB.Length == 3 ? partesB[2] : b.Numero);
        // Numbers need at least four digits each and must be equal with leading zeros dropped.
        if (numeroA.Length < 4 || numeroB.Length < 4 || numeroA.TrimStart('0') != numeroB.TrimStart('0')) return false;
        // The agency is the middle part of a three-part Transferencia value, with leading zeros
        // dropped, so "0012" equals "12".
        var agenciaA = partesA.Length == 3 ? SoDigitosDaConta(partesA[1]).TrimStart('0') : "";
        var agenciaB = partesB.Length == 3 ? SoDigitosDaConta(partesB[1]).TrimStart('0') : "";
        // The agency is checked only when both sides have one. A missing agency on either side
        // accepts the match on number alone.
        return agenciaA.Length == 0 || agenciaB.Length == 0 || agenciaA == agenciaB;
    }
}
