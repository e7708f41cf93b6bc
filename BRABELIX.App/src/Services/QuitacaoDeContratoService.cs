using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Quitação, pagamento e amortização extra de um empréstimo. O pagamento nasce como parcela
/// extraordinária baixada na conta. As parcelas futuras saem da agenda e o contrato é encerrado.
/// Nada aqui inventa juros: o que passar do saldo fica como juros e encargos do período.</summary>
public sealed class QuitacaoDeContratoService
{
    /// <summary>O retrato do contrato para a UI: saldo devedor restante e quantas parcelas futuras saem da agenda.</summary>
    public sealed record Retrato(decimal Saldo, int Abertas, bool EntradaAberta, string NotaEntrada,
        bool SemCronograma = false, int Pagamentos = 0, decimal TotalPago = 0m);

    /// <summary>Uma linha do extrato, para casar o pagamento ao lançamento que ele já gerou.</summary>
    public sealed record LinhaDoExtrato(long Id, string Data, decimal Valor, string Descricao)
    {
        /// <summary>O rótulo do combo: data · descrição · valor.</summary>
        public string Rotulo =>
            $"{NaTela(Data)} · {(string.IsNullOrWhiteSpace(Descricao) ? "sem descrição" : Descricao.Trim())} · {Valor.ToString("N2", Br)}";
    }

    /// <summary>Um candidato a pagamento do contrato que está no extrato e ainda não foi ligado a um
    /// compromisso. O valor vem sem sinal negativo.</summary>
    public sealed record PagamentoProvavel(long Id, long ContaId, string Conta, string Data, decimal Valor, string Descricao)
    {
        /// <summary>O rótulo do combo: data · descrição · valor · conta.</summary>
        public string Rotulo =>
            $"{NaTela(Data)} · {(string.IsNullOrWhiteSpace(Descricao) ? "sem descrição" : Descricao.Trim())} · {Valor.ToString("N2", Br)} em «{Conta}»";
    }

    /// <summary>A regra que toda a tela explica: o BRABELIX não inventa juros. O pagamento reduz o saldo
    /// pelo valor inteiro, e só o que passar do saldo fica como juros/encargos do período.</summary>
    public const string RegraDoPagamento =
        "Este empréstimo não tem parcelas nem taxa no BRABELIX, e o BRABELIX não inventa juros: cada pagamento "
        + "reduz o saldo devedor pelo valor inteiro. Só o que passar do saldo fica como juros e encargos do "
        + "período. Para a declaração, o que conta é o saldo devedor em 31/12.";

    /// <summary>O código da categoria de amortização de dívida.</summary>
    public const string CodigoAmortizacao = "V2-11-02-03";

    private readonly SqliteConnection _conn;
    private readonly ContratoFinanciamentoRepository _contratos;
    private readonly ParcelaRepository _parcelas;
    private readonly PrevistoRepository _previstos;

    /// <summary>Constrói amarrada a uma conexão já aberta.</summary>
    public QuitacaoDeContratoService(SqliteConnection conn)
    {
        _conn = conn;
        _contratos = new ContratoFinanciamentoRepository(conn);
        _parcelas = new ParcelaRepository(conn);
        _previstos = new PrevistoRepository(conn);
    }

    /// <summary>O que o contrato pede na tela antes de confirmar.</summary>
    public Retrato Olhar(ContratoFinanciamento contrato)
    {
        var parcelas = _parcelas.DoContrato(contrato.Id);
        var saldo = new FinanciamentoService(_conn).SaldoDevedorRestante(contrato, parcelas);
        // Number 0 is the down payment and is counted apart, because it is the owner's own money
        // and not debt.
        var abertas = parcelas.Count(x => !x.Pago && x.Numero >= 1);
        var entrada = parcelas.Any(x => x.Numero == 0 && !x.Pago);
        var nota = entrada
            ? " A ENTRADA ainda não baixada FICA na agenda (ela é recurso próprio, não dívida — "
              + "baixe-a quando pagar)."
            : "";
        // Payments recorded without a schedule are parcels numbered past ParcelasTotal, so only
        // paid ones above that number count as payments.
        var pagamentos = parcelas.Where(x => x.Pago && x.Numero > contrato.ParcelasTotal).ToList();
        return new(saldo, abertas, entrada, nota, !FinanciamentoService.TemCronograma(contrato, parcelas),
            pagamentos.Count, pagamentos.Sum(x => x.Valor));
    }

    /// <summary>O aviso antes de confirmar. Com <paramref name="comDataEValor"/> e saldo, pede a data e o valor
    /// pagos. Sem saldo, é o aviso do ENCERRAR. Senão, é a quitação pelo saldo de hoje.</summary>
    public string Aviso(ContratoFinanciamento contrato, bool comDataEValor = false)
    {
        var olhado = Olhar(contrato);
        // This branch asks for the date and value only when there is still a balance. A zero
        // balance falls through to the closing notice.
        if (comDataEValor && olhado.Saldo > 0m)
        {
            return $"QUITAR «{contrato.Descricao}»: o saldo devedor restante é "
                + $"{olhado.Saldo.ToString("N2", Br)}. Informe a data e o valor que você pagou "
                + "(o BRABELIX sugere hoje e o saldo). Se pagou mais que o saldo, a diferença fica como juros e "
                + "encargos do período; se pagou menos, a diferença fica registrada como desconto na quitação. "
                + (olhado.Abertas > 0
                    ? $"A quitação tira {Plural.De(olhado.Abertas, "parcela futura", "parcelas futuras")} da agenda e "
                    : "A quitação ")
                + "ENCERRA o contrato. O que foi pago fica."
                + olhado.NotaEntrada + " Clique de novo para confirmar.";
        }
        if (olhado.Saldo <= 0m)
        {
            return $"ENCERRAR «{contrato.Descricao}»: não há saldo devedor — encerrar tira os compromissos "
                + "abertos da agenda e fecha o contrato. O que foi pago fica."
                + olhado.NotaEntrada + " Clique de novo para confirmar.";
        }
        return $"QUITAR «{contrato.Descricao}»: o saldo devedor restante é "
            + $"{olhado.Saldo.ToString("N2", Br)} — "
            + "a quitação paga esse valor HOJE (100% amortização"
            + (contrato.BemId == null ? "" : ", sobe no custo")
            + $"), tira {olhado.Abertas} "
            + "parcelas futuras da agenda e ENCERRA o contrato. As pagas ficam."
            + olhado.NotaEntrada + " Clique de novo para confirmar.";
    }

    /// <summary>A quitação em um gesto:
    /// 1) a saída da conta pagadora — <paramref name="valorPago"/> (padrão: o saldo devedor restante); o que
    /// passar do saldo fica como juros e encargos do período, e o que faltar fica como desconto na quitação;
    /// 2) a parcela extraordinária do pagamento é BAIXADA na conta;
    /// 3) havendo desconto, as parcelas futuras saem da agenda e o contrato é ENCERRADO, com a data do pagamento.
    /// Sem saldo devedor, só encerra o contrato.</summary>
    public string Quitar(ContratoFinanciamento contrato, string dataIso,
        decimal? valorPago = null, long? contaId = null, string? observacao = null,
        long? lancamentoDoExtrato = null)
    {
        // O domínio fala no calendário EXATO: uma data impossível (2026-02-30) não grava nada.
        if (!DataCalendario.EhValida(dataIso))
        {
            throw new InvalidOperationException($"a data «{dataIso}» não é um dia do calendário — nada foi gravado.");
        }
        var financiamento = new FinanciamentoService(_conn);
        var parcelas = _parcelas.DoContrato(contrato.Id);
        var olhado = Olhar(contrato);
        var saldo = olhado.Saldo;
        if (saldo > 0m)
        {
            // An explicit account wins. Otherwise the account comes from the contract's own
            // commitments. A contract without any commitment and no account chosen stops here
            // before anything is written.
            var conta = contaId ?? ContaPagadoraDoContrato(parcelas)
                ?? throw new InvalidOperationException(
                    "não encontrei a CONTA pagadora (contrato legado sem compromissos) — baixe as parcelas "
                    + "restantes uma a uma pela tela; a quitação em um gesto só existe para contrato criado "
                    + "com o cronograma na agenda.");
            var contaEntidade = new ContaRepository(_conn).Obter(conta);
            // A missing account (null) gets through this pattern, and only an account known to be
            // inactive is refused.
            if (contaEntidade is { Ativa: false })
            {
                throw new InvalidOperationException(
                    $"a conta pagadora «{contaEntidade.Nome}» está ARQUIVADA — reative-a (Cadastros › Contas) "
                    + "para quitar.");
            }
            var valor = valorPago ?? saldo;
            if (valor <= 0m)
            {
                throw new InvalidOperationException("informe o valor pago (maior que zero) — nada foi gravado.");
            }
            // The date floor is checked only after the account and value checks. All of them run
            // before the first write.
            RecusarDataAntesDaAbertura(contrato, dataIso);
            // O excedente de uma quitação (pagar MAIS que o saldo) é JUROS E ENCARGOS do período. A diferença
            // para menos (valor < saldo) fica registrada como deságio no encerramento do contrato.
            var excedeu = valor != saldo;
            // The principal is capped at the balance. With a balance of 1,000.00 and 1,050.00
            // paid, principal is 1,000.00 and 50.00 goes to interest and charges. With 980.00
            // paid, principal is 980.00 and desconto is 20.00.
            var principal = Math.Min(valor, saldo);
            var descontoDevedor = valor - principal;   // o que passou do saldo: juros e encargos do período
            var desconto = saldo - principal;          // o que faltou para o saldo: desconto na quitação
            // An open extraordinary parcel of exactly this value, whose open commitment is on the
            // same paying account, is reused instead of adding a second one. Without this,
            // repeating the gesture would leave two parcels for one payoff.
            var baixaAlvo = parcelas.FirstOrDefault(x =>
                    !x.Pago && x.Numero > contrato.ParcelasTotal && x.Valor == valor
                    && _previstos.DaParcela(x.Id) is { Baixado: false } previsto && previsto.ContaId == conta)
                ?? financiamento.AdicionarParcelaExtra(contrato.Id, dataIso, valor, conta, "quitação antecipada");
            if (excedeu)
            {
                // The parcel is only re-split when the value differs from the balance. When they
                // are equal, the parcel stays as it was created, all amortization.
                _parcelas.AtualizarRecalculo(baixaAlvo.Id, valor, principal, descontoDevedor);
            }
            var prevista = _previstos.DaParcela(baixaAlvo.Id)
                ?? throw new InvalidOperationException("o compromisso da quitação não nasceu — nada foi pago.");
            // A data informada é a data da parcela: o compromisso ainda aberto passa a ela.
            if (prevista.Data != dataIso)
            {
                // The update only touches a commitment that has not been settled yet. It runs
                // before the settlement, so the settlement happens on the date the user entered.
                _conn.Execute("UPDATE previsto SET data=@dataIso WHERE id=@id AND baixado_lancamento_id IS NULL",
                    new { id = prevista.Id, dataIso });
            }
            new BaixaDePrevistoService(_conn).Baixar(prevista.Id, dataIso, true, lancamentoDoExtrato: lancamentoDoExtrato);
            // A observação anota o lançamento da quitação.
            AnotarObservacao(baixaAlvo.Id, observacao);
            // Only a payment below the balance removes the open agenda entries and closes the
            // contract here. The closing date and the shortfall as discount are written in one
            // transaction, so the contract is never closed without its discount or the other way
            // round.
            if (desconto > 0m)
            {
                using var tx = _conn.BeginTransaction();
                try
                {
                    _previstos.ExcluirAbertosDeFinanciamento($"fin-{contrato.Id}", tx);
                    _contratos.Encerrar(contrato.Id, tx,
                        encerradoEm: DataPagaDe(baixaAlvo.Id) ?? dataIso,
                        desconto: desconto);
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
            var dataPaga = DataPagaDe(baixaAlvo.Id) ?? dataIso;
            if (excedeu)
            {
                var detalhe = descontoDevedor > 0m
                    ? $": {principal.ToString("N2", Br)} quitaram o saldo devedor e {descontoDevedor.ToString("N2", Br)}, o que "
                      + "passou do saldo, ficaram como juros e encargos do período"
                    : $", menos que o saldo devedor de {saldo.ToString("N2", Br)}: a diferença de "
                      + $"{desconto.ToString("N2", Br)} ficou registrada como desconto na quitação, e o "
                      + "saldo devedor a partir desse dia é zero";
                return $"Contrato QUITADO: {valor.ToString("N2", Br)} pagos em {NaTela(dataPaga)}{detalhe}"
                    + (contrato.BemId == null ? "" : " (a amortização sobe no custo do bem)")
                    + "; as parcelas futuras saíram da agenda e o contrato foi ENCERRADO. O que foi pago ficou como estava."
                    + olhado.NotaEntrada;
            }
            return $"Contrato QUITADO: {saldo.ToString("N2", Br)} pagos em {NaTela(dataPaga)} (100% amortização"
                   + (contrato.BemId == null
                       ? "); as parcelas futuras saíram da agenda e o contrato foi ENCERRADO. As pagas ficaram "
                         + "como estavam."
                       : " — o custo do bem subiu com o valor); as parcelas futuras saíram da agenda "
                         + "e o contrato foi ENCERRADO. As pagas ficaram como estavam.")
                   + olhado.NotaEntrada;
        }
        // With no balance left, nothing is paid. The open commitments are removed and the contract
        // is closed in one transaction, so a failure leaves both unchanged.
        using var transacao = _conn.BeginTransaction();
        try
        {
            _previstos.ExcluirAbertosDeFinanciamento($"fin-{contrato.Id}", transacao);
            _contratos.Encerrar(contrato.Id, transacao, encerradoEm: dataIso);
            transacao.Commit();
        }
        catch
        {
            transacao.Rollback();
            throw;
        }
        return "Contrato ENCERRADO — os compromissos abertos saíram da agenda; o que foi pago ficou."
               + olhado.NotaEntrada;
    }

    /// <summary>O lançamento da CONTA que é este pagamento, quando o extrato já traz a saída (a mesma conta,
    /// a data e o valor). O pagamento então se liga a essa linha em vez de nascer um lançamento NOVO.
    /// Nulo quando a saída não está no extrato.</summary>
    public LinhaDoExtrato? PagamentoNoExtrato(long contaId, string dataIso, decimal valor)
    {
        // A mesma lei do candidato do casamento de compromissos, com o valor como saída.
        var id = new CasamentoDeCompromisso(_conn).CandidatoNoExtrato(contaId, dataIso, -valor);
        if (id is not { } achado)
        {
            return null;
        }
        // The value is read as TEXT and parsed with the invariant culture, so decimal is parsed
        // exactly rather than going through a floating-point value from SQLite.
        var linha = _conn.QuerySingle<(long Id, string Data, string Valor, string Descricao)>(
            "SELECT id, data, CAST(valor AS TEXT), descricao FROM lancamento WHERE id=@id",
            new { id = achado });
        return new LinhaDoExtrato(linha.Id, linha.Data,
            decimal.Parse(linha.Valor, NumberStyles.Number, CultureInfo.InvariantCulture), linha.Descricao);
    }

    /// <summary>A conta do pagamento que a quitação PROPÕE: a conta dos compromissos do contrato e, sem eles,
    /// a conta com mais pagamentos prováveis no extrato. Sem nenhum dos dois, uma conta corrente ou poupança
    /// em BRL do dono do contrato.</summary>
    /// <remarks>Em empate de pagamentos prováveis, ganha a conta de menor id.</remarks>
    public long? ContaSugerida(ContratoFinanciamento contrato)
    {
        if (ContaPagadoraDoContrato(_parcelas.DoContrato(contrato.Id)) is { } delaAgenda)
        {
            return delaAgenda;
        }
        // The account with the most probable payments wins, and ties go to the lowest id. For
        // example, accounts 7 and 3 with two matches each give 3.
        var maisProvavel = PagamentosProvaveisNoExtrato(contrato)
            .GroupBy(p => p.ContaId)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .Select(g => (long?)g.Key)
            .FirstOrDefault();
        // The last fallback is the first active checking or savings account in BRL. A null owner
        // makes the owner filter match any owner.
        return maisProvavel ?? _conn.ExecuteScalar<long?>(
            "SELECT id FROM conta WHERE ativa=1 AND (@dono IS NULL OR pessoa_id=@dono) "
            + "AND tipo IN ('corrente','poupanca') AND upper(moeda)='BRL' ORDER BY id LIMIT 1",
            new { dono = contrato.PessoaId });
    }

    /// <summary>Os PAGAMENTOS PROVÁVEIS de um contrato ativo e sem cronograma. São as saídas importadas do
    /// extrato, ainda não ligadas a compromisso, depois da data do saldo informado (ou do início). Entram as
    /// que a categoria classifica em amortização (V2-11-02-03) ou juros de contrato (V2-11-02-07) e as de
    /// descrição com cara de empréstimo ou financiamento.</summary>
    public IReadOnlyList<PagamentoProvavel> PagamentosProvaveisNoExtrato(ContratoFinanciamento contrato)
    {
        // Probable payments exist only for active contracts without a schedule. Scheduled
        // contracts are paid through their agenda.
        if (!contrato.Ativa || FinanciamentoService.TemCronograma(contrato, _parcelas.DoContrato(contrato.Id)))
        {
            return Array.Empty<PagamentoProvavel>();
        }
        // The cut-off is the date the balance was reported, then the start date. Only the first 10
        // characters (yyyy-MM-dd) are used. With neither date, "0000-00-00" lets every dated entry
        // pass the strict ">" comparison.
        var desde = contrato.SaldoInformadoEm is { Length: >= 10 } d
            ? d[..10]
            : contrato.DataInicio is { Length: >= 10 } i ? i[..10] : "0000-00-00";
        // Only imported (id_externo), non-transfer outflows not already tied to a parcel or a
        // settled commitment are included. The category or description filter runs in memory after
        // the query.
        return _conn.Query<(long Id, long ContaId, string Conta, string Data, string Valor, string Descricao,
                                string? CategoriaCodigo)>(
                "SELECT l.id, l.conta_id, c.nome, l.data, CAST(l.valor AS TEXT), l.descricao, cat.codigo "
                + "FROM lancamento l JOIN conta c ON c.id = l.conta_id "
                + "LEFT JOIN categoria cat ON cat.id = l.categoria_id "
                + "WHERE c.ativa=1 AND (@dono IS NULL OR c.pessoa_id=@dono) AND c.tipo IN ('corrente','poupanca') "
                + "AND upper(c.moeda)='BRL' AND l.id_externo IS NOT NULL AND l.transferencia_id IS NULL "
                + "AND l.parcela_id IS NULL AND CAST(l.valor AS REAL) < 0 AND l.data > @desde "
                + "AND NOT EXISTS (SELECT 1 FROM previsto p WHERE p.baixado_lancamento_id = l.id) "
                + "AND " + DataCalendario.SqlLente("l.data") + " ORDER BY l.data, l.id",
                new { dono = contrato.PessoaId, desde })
            .Where(l => l.CategoriaCodigo == CodigoAmortizacao
                        || l.CategoriaCodigo == "V2-11-02-07"
                        || ParecePagamentoDeEmprestimo(l.Descricao))
            .Select(l => new PagamentoProvavel(l.Id, l.ContaId, l.Conta, l.Data,
                -decimal.Parse(l.Valor, NumberStyles.Number, CultureInfo.InvariantCulture), l.Descricao))
            .ToList();
    }

    /// <summary>A descrição com cara de empréstimo: empréstimo/empréstimos/financiamento/emprest como palavra
    /// inteira na descrição normalizada.</summary>
    private static bool ParecePagamentoDeEmprestimo(string descricao)
    {
        // The text is padded with spaces on both sides so a word at the start or end still matches
        // the " WORD " whole-word test. The literals are uppercase and unaccented, so they have to
        // match the form the normalizer produces.
        var norm = " " + RegraDeCategoriaRepository.Normalizar(descricao) + " ";
        return norm.Contains(" EMPRESTIMO ", StringComparison.Ordinal)
            || norm.Contains(" EMPRESTIMOS ", StringComparison.Ordinal)
            || norm.Contains(" FINANCIAMENTO ", StringComparison.Ordinal)
            || norm.Contains(" EMPREST ", StringComparison.Ordinal);
    }

    /// <summary>A TOLERÂNCIA do valor parecido: 1% do valor, no mínimo 0,01.</summary>
    public static decimal ToleranciaDoValorParecido(decimal valor)
        => Math.Max(0.01m, Math.Round(Math.Abs(valor) * 0.01m, 2));

    /// <summary>A saída do extrato com valor PARECIDO com o pagamento (dentro da tolerância), na janela de ±3 dias.
    /// Ganha a mais próxima no valor, depois na data, depois a de menor id. Nulo quando o valor exato já casou
    /// no <see cref="PagamentoNoExtrato"/> ou quando não há parecido.</summary>
    public LinhaDoExtrato? PagamentoParecidoNoExtrato(long contaId, string dataIso, decimal valor)
    {
        // An exact match takes priority. The near-match search only runs when the exact lookup
        // finds nothing, so the same line is never offered twice.
        if (valor <= 0m || !DataCalendario.EhValida(dataIso) || PagamentoNoExtrato(contaId, dataIso, valor) != null)
        {
            return null;
        }
        var tol = ToleranciaDoValorParecido(valor);
        // The dates are compared as yyyy-MM-dd strings. For example, 2026-03-01 gives the window
        // 2026-02-26 to 2026-03-04, and AddDays crosses month ends correctly.
        var d = DateTime.ParseExact(dataIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return _conn.Query<(long Id, string Data, string Valor, string Descricao)>(
                "SELECT l.id, l.data, CAST(l.valor AS TEXT), l.descricao FROM lancamento l "
                + "WHERE l.conta_id=@contaId AND l.data BETWEEN @de AND @ate "
                + "AND l.id_externo IS NOT NULL AND l.transferencia_id IS NULL AND l.parcela_id IS NULL "
                + "AND CAST(l.valor AS REAL) < 0 "
                + "AND NOT EXISTS (SELECT 1 FROM previsto p WHERE p.baixado_lancamento_id = l.id) "
                + "AND " + DataCalendario.SqlLente("l.data"),
                new { contaId, de = d.AddDays(-3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ate = d.AddDays(3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) })
            .Select(l => new LinhaDoExtrato(l.Id, l.Data,
                -decimal.Parse(l.Valor, NumberStyles.Number, CultureInfo.InvariantCulture), l.Descricao))
            .Where(l => Math.Abs(l.Valor - valor) <= tol)
            .OrderBy(l => Math.Abs(l.Valor - valor))
            .ThenBy(l => Math.Abs((DateTime.ParseExact(l.Data[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture) - d).TotalDays))
            .ThenBy(l => l.Id)
            .FirstOrDefault();
    }

    /// <summary>O registro de um pagamento de empréstimo sem parcelas (como o que veio da declaração só com o
    /// saldo de 31/12). O pagamento de <paramref name="valor"/> na <paramref name="dataIso"/> nasce como parcela
    /// extraordinária baixada na conta. O saldo devedor cai o VALOR INTEIRO, e o que passar do saldo fica como
    /// juros e encargos do período. Se o extrato já tem a saída, o pagamento se liga a ela.</summary>
    public string RegistrarPagamento(ContratoFinanciamento contrato, string dataIso, decimal valor, long contaId,
        string? observacao = null, long? lancamentoDoExtrato = null)
    {
        var financiamento = new FinanciamentoService(_conn);
        // O contrato relido do banco, não o que a tela tinha.
        var contratoVivo = _contratos.Obter(contrato.Id) ?? throw new InvalidOperationException(
            "este empréstimo não existe mais.");
        if (!contratoVivo.Ativa)
        {
            throw new InvalidOperationException($"«{contratoVivo.Descricao}» está ENCERRADO — não há saldo devedor a pagar.");
        }
        var parcelasAtuais = _parcelas.DoContrato(contratoVivo.Id);
        if (FinanciamentoService.TemCronograma(contratoVivo, parcelasAtuais))
        {
            throw new InvalidOperationException(
                $"«{contratoVivo.Descricao}» tem parcelas na agenda: pague cada parcela pela agenda (ou ligue o "
                + "pagamento do extrato a ela). O registro de pagamento é para o empréstimo sem parcelas, como o "
                + "que veio da declaração só com o saldo de 31/12.");
        }
        // O domínio fala no calendário EXATO: data impossível nada grava.
        if (!DataCalendario.EhValida(dataIso))
        {
            throw new InvalidOperationException(
                $"a data «{dataIso}» não é um dia do calendário — nada foi gravado.");
        }
        if (valor <= 0m)
        {
            throw new InvalidOperationException("informe o valor pago (maior que zero) — nada foi gravado.");
        }
        // O piso ANTES de gravar: a data do pagamento não pode ser a do saldo informado, nem de antes, nem
        // anterior ao início do contrato.
        RecusarDataAntesDaAbertura(contratoVivo, dataIso);
        // A conta de destino tem de existir E estar ATIVA.
        var contaEntidade = new ContaRepository(_conn).Obter(contaId)
            ?? throw new InvalidOperationException("escolha a conta de onde o pagamento saiu — nada foi gravado.");
        if (!contaEntidade.Ativa)
        {
            throw new InvalidOperationException(
                $"a conta «{contaEntidade.Nome}» está ARQUIVADA — reative-a (Cadastros › Contas) ou escolha outra conta.");
        }
        var saldoAntes = financiamento.SaldoDevedorRestante(contratoVivo, parcelasAtuais);
        // O excedente de um pagamento que passa do saldo são JUROS E ENCARGOS do período: o principal é o que
        // cabe no saldo devedor e o resto fica como despesa da parcela.
        var principal = Math.Min(valor, saldoAntes);
        var descontoDevedor = valor - principal;
        // O EXTRATO NÃO DUPLICA O PAGAMENTO: se o lançamento do banco já é o pagamento, a parcela se liga a ele.
        var saidaDoExtrato = lancamentoDoExtrato is { } idEscolhido
            ? new LinhaDoExtrato(idEscolhido, dataIso, -valor, null)
            : PagamentoNoExtrato(contaId, dataIso, valor);
        // The extra parcel is created outside the try. Any failure after it removes the parcel
        // again, so no open commitment is left behind.
        var parcelaCriada = financiamento.AdicionarParcelaExtra(contratoVivo.Id, dataIso, valor, contaId,
            "pagamento registrado");
        try
        {
            _parcelas.AtualizarRecalculo(parcelaCriada.Id, valor, principal, descontoDevedor);
            var prevista = _previstos.DaParcela(parcelaCriada.Id)
                ?? throw new InvalidOperationException("o compromisso do pagamento não nasceu — nada foi pago.");
            // O compromisso nasce ABERTO e a saída baixa aqui; quem vier do extrato liga-se à linha existente.
            new BaixaDePrevistoService(_conn).Baixar(prevista.Id, dataIso, true, lancamentoDoExtrato: lancamentoDoExtrato);
        }
        catch
        {
            // Falhou: a parcela sai e nenhum compromisso fica pendurado.
            try { financiamento.ExcluirParcelaExtraAberta(parcelaCriada.Id); }
            catch (InvalidOperationException) { /* a parcela não pôde sair: segue */ }
            throw;
        }
        // Observação opcional: entra só o que o usuário escreveu.
        AnotarObservacao(parcelaCriada.Id, observacao);
        var contratoAtual = _contratos.Obter(contratoVivo.Id);
        var dataPaga = DataPagaDe(parcelaCriada.Id) ?? dataIso;
        // The balance is computed from the reread contract, after the settlement may have closed
        // it.
        var saldo = financiamento.SaldoDevedorRestante(contratoAtual);
        var espelho = saidaDoExtrato == null
            ? "" : " (o extrato da conta já tinha esta saída: o pagamento ficou ligado a ela, sem outro lançamento)";
        var sobra = descontoDevedor > 0m
            ? $": {principal.ToString("N2", Br)} quitaram o saldo devedor e {descontoDevedor.ToString("N2", Br)}, o que "
              + "passou do saldo, ficaram como juros e encargos do período."
            : ": o saldo devedor caiu o valor inteiro.";
        var resultado =
            $"Pagamento de {valor.ToString("N2", Br)} em {NaTela(dataPaga)} registrado na conta "
            + $"«{contaEntidade.Nome}»{espelho}{sobra}";
        // Settlement may have closed the contract when the balance reached zero. The closing date
        // falls back to the payment date.
        if (!contratoAtual.Ativa)
        {
            return resultado + $" O saldo devedor chegou a zero e o contrato foi ENCERRADO em "
                             + $"{NaTela(contratoAtual.EncerradoEm ?? dataPaga)}.";
        }
        return resultado + $" Saldo devedor agora: {saldo.ToString("N2", Br)}.";
    }

    private static void RecusarDataAntesDaAbertura(ContratoFinanciamento contrato, string dataIso)
    {
        // Ordinal comparison works because both sides are yyyy-MM-dd. A payment on the
        // reported-balance day itself is refused (<= 0), since it is already inside that balance.
        // A payment on the start date is allowed (< 0).
        if (contrato.SaldoInformadoEm is { Length: >= 10 } saldoEm
            && string.CompareOrdinal(dataIso, saldoEm[..10]) <= 0)
        {
            throw new InvalidOperationException(
                $"a data {NaTela(dataIso)} é do dia do saldo de {NaTela(saldoEm[..10])} ou de antes: o que foi pago até lá "
                + "já está dentro desse saldo. Informe um pagamento posterior — nada foi gravado.");
        }

        if (contrato.DataInicio is { Length: >= 10 } abertura
            && string.CompareOrdinal(dataIso, abertura[..10]) < 0)
        {
            throw new InvalidOperationException(
                $"a data {NaTela(dataIso)} é anterior ao início do contrato ({NaTela(abertura[..10])}) — nada foi gravado.");
        }
    }

    /// <summary>A AMORTIZAÇÃO EXTRA de um empréstimo que TEM parcelas na agenda: dinheiro a mais indo para o
    /// principal ANTES do prazo. O valor nasce como parcela extraordinária e é BAIXADO na conta, e a baixa
    /// recalcula o cronograma. Com <paramref name="reduzirPrazo"/>=false, as parcelas que faltam ficam MENORES.
    /// Com =true, a quantidade de parcelas cai e as do fim saem da agenda. Quitar o saldo inteiro não passa
    /// por aqui.</summary>
    public string AmortizarExtra(ContratoFinanciamento contrato, string dataIso, decimal valor,
        long contaId, bool reduzirPrazo, string? observacao = null)
    {
        var financiamento = new FinanciamentoService(_conn);
        var contratoVivo = _contratos.Obter(contrato.Id) ?? throw new InvalidOperationException(
            "este contrato não existe mais.");
        if (!contratoVivo.Ativa)
        {
            throw new InvalidOperationException(
                $"«{contratoVivo.Descricao}» está ENCERRADO — não há saldo devedor a amortizar.");
        }
        var parcelasAtuais = _parcelas.DoContrato(contratoVivo.Id);
        if (!FinanciamentoService.TemCronograma(contratoVivo, parcelasAtuais))
        {
            throw new InvalidOperationException(
                $"«{contratoVivo.Descricao}» não tem parcelas na agenda: use «Registrar pagamento» — cada pagamento "
                + "reduz o saldo pelo valor inteiro.");
        }
        // O domínio fala no calendário EXATO.
        if (!DataCalendario.EhValida(dataIso))
        {
            throw new InvalidOperationException(
                $"a data «{dataIso}» não é um dia do calendário — nada foi gravado.");
        }
        if (valor <= 0m)
        {
            throw new InvalidOperationException("informe o valor da amortização (maior que zero) — nada foi gravado.");
        }
        // O piso ANTES de gravar: o pagamento até o dia do saldo já está dentro desse saldo.
        RecusarDataAntesDaAbertura(contratoVivo, dataIso);
        var saldoAntes = financiamento.SaldoDevedorRestante(contratoVivo, parcelasAtuais);
        // A value equal to or above the balance is refused here, so an extra amortization never
        // zeroes the contract. That is left to Quitar.
        if (valor >= saldoAntes)
        {
            throw new InvalidOperationException(
                $"o valor ({valor.ToString("N2", Br)}) paga o saldo devedor inteiro ({saldoAntes.ToString("N2", Br)}): isso é quitar — "
                + "use «Quitar / encerrar». Nada foi gravado.");
        }
        var contaEntidade = new ContaRepository(_conn).Obter(contaId)
            ?? throw new InvalidOperationException("escolha a conta de onde a amortização saiu — nada foi gravado.");
        if (!contaEntidade.Ativa)
        {
            throw new InvalidOperationException(
                $"a conta «{contaEntidade.Nome}» está ARQUIVADA — reative-a (Cadastros › Contas) ou escolha outra conta.");
        }
        // Open regular installments are captured before the settlement so the result can compare
        // the count and the next value before and after the recalculation.
        var abertas = parcelasAtuais
            .Where(x => !x.Pago && x.Numero >= 1 && x.Numero <= contratoVivo.ParcelasTotal)
            .OrderBy(x => x.Numero).ToList();
        var valorAntes = abertas.FirstOrDefault()?.Valor;
        // O EXTRATO já tem a saída → o pagamento se liga a ele, sem despesa duplicada.
        var saidaDoExtrato = PagamentoNoExtrato(contaId, dataIso, valor);
        var parcelaCriada = financiamento.AdicionarParcelaExtra(contratoVivo.Id, dataIso, valor, contaId,
            "amortização extra");
        void DesfazerParcela()
        {
            try { financiamento.ExcluirParcelaExtraAberta(parcelaCriada.Id); }
            catch (InvalidOperationException) { /* a parcela não pôde sair: segue */ }
        }
        try
        {
            var prevista = _previstos.DaParcela(parcelaCriada.Id)
                ?? throw new InvalidOperationException("o compromisso da amortização não nasceu — nada foi pago.");
            // The reduce-term choice travels on the settlement service, which recalculates the
            // schedule when the extra parcel is settled.
            new BaixaDePrevistoService(_conn) { ReduzirPrazoNaAmortizacaoExtra = reduzirPrazo }
                .Baixar(prevista.Id, dataIso, semPagamentoNoExtrato: true);
        }
        catch
        {
            DesfazerParcela();
            throw;
        }
        // A observação do gesto (opcional) marca o LANÇAMENTO da amortização.
        AnotarObservacao(parcelaCriada.Id, observacao);
        var contratoAtual = _contratos.Obter(contratoVivo.Id);
        // The numbers are filtered by the ParcelasTotal read before the settlement. Extraordinary
        // parcels are numbered above it and stay out of this count.
        var futuras = _parcelas.DoContrato(contratoVivo.Id)
            .Where(x => !x.Pago && x.Numero >= 1 && x.Numero <= contratoVivo.ParcelasTotal)
            .OrderBy(x => x.Numero).ToList();
        var dataPaga = DataPagaDe(parcelaCriada.Id) ?? dataIso;
        // A data do relato é a data gravada na parcela, não a do texto digitado.
        var resumo = $"Amortização extra de {valor.ToString("N2", Br)} em {NaTela(dataPaga)} registrada na conta "
                     + $"«{contaEntidade.Nome}»"
                     + (saidaDoExtrato == null ? ""
                        : " (o extrato da conta já tinha esta saída: a amortização ficou ligada a ela, "
                          + "sem outro lançamento)")
                     + $". Saldo devedor agora: {financiamento.SaldoDevedorRestante(contratoAtual).ToString("N2", Br)}.";
        if (futuras.Count == 0)
        {
            return resumo;
        }
        var proximoValor = futuras[0].Valor;
        if (!reduzirPrazo)
        {
            return resumo + (futuras.Count == 1 ? " A parcela que falta ficou menor: "
                             : $" As {futuras.Count} parcelas que faltam ficaram menores: a próxima, ")
                          + proximoValor.ToString("N2", Br)
                          + (valorAntes is { } antes ? $" (era {antes.ToString("N2", Br)})." : ".");
        }
        // The count before is the open regular installments, for example 12, and the count after
        // is what remains, for example 9.
        return resumo + $" O prazo caiu de {Plural.De(abertas.Count, "parcela", "parcelas")} para "
                      + $"{futuras.Count} (a próxima: {proximoValor.ToString("N2", Br)}"
                      + (valorAntes is not { } ant || ant == proximoValor ? "" : $", era {ant.ToString("N2", Br)}")
                      + "); as do fim saíram da agenda.";
    }

    /// <summary>Anota a observação do gesto de pagamento no LANÇAMENTO da parcela: vazio não mexe, e uma
    /// observação já anotada não é sobrescrita.</summary>
    internal void AnotarObservacao(long parcelaId, string? observacao)
    {
        if (string.IsNullOrWhiteSpace(observacao))
        {
            return;
        }
        // An existing non-blank note is left as it is, so repeating the gesture never overwrites
        // what the user wrote. The note is trimmed before it is saved.
        _conn.Execute(
            "UPDATE lancamento SET observacao=@obs WHERE parcela_id=@parcelaId "
            + "AND (observacao IS NULL OR trim(observacao)='')",
            new { obs = observacao.Trim(), parcelaId });
    }

    /// <summary>A data em que a parcela foi paga; nulo se ainda não foi.</summary>
    private string? DataPagaDe(long parcelaId) => _conn.ExecuteScalar<string?>(
        "SELECT data_pagamento FROM parcela WHERE id=@parcelaId AND pago=1", new { parcelaId });

    /// <summary>A conta do primeiro compromisso das parcelas do contrato que tem conta, para a quitação
    /// propor a mesma conta; nulo quando nenhum tem.</summary>
    private long? ContaPagadoraDoContrato(IReadOnlyList<Parcela> parcelas)
    {
        // The parcels are checked in the order the repository returns them, and the first
        // commitment with an account decides.
        foreach (var parcela in parcelas)
        {
            var previsto = _previstos.DaParcela(parcela.Id);
            if (previsto?.ContaId is { } conta)
            {
                return conta;
            }
        }
        return null;
    }

    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>A data ISO na TELA (2026-07-19 → 19/07/2026): os gestos falam a data ISO internamente, mas o
    /// aviso que o USUÁRIO lê é DD/MM/AAAA.</summary>
    private static string NaTela(string iso) => DataDoDominio.ParaTela(iso.Length >= 10 ? iso[..10] : iso);
}
