using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// A casa onde um compromisso "cai" no extrato virando o lançamento real: lançamento nasce,
/// previsto.baixado_lancamento_id fecha. Um compromisso baixa UMA vez: antes de gravar, uma
/// linha do extrato que já pareça esse pagamento é casada em vez de repetida, e ligar a um
/// pagamento que já quita outro compromisso é recusado.
/// </summary>
public sealed partial class BaixaDePrevistoService
{
    private readonly SqliteConnection _conn;
    private readonly PrevistoRepository _prev;
    private readonly LancamentoRepository _lanc;
    private readonly ContaRepository _contas;
    private readonly CategoriaRepository _categorias;

    /// <summary>A linha do extrato a que a última baixa ou ligação se prendeu — a Agenda diz na tela
    /// quando o pagamento do item já existia no extrato. Nulo quando a baixa criou o lançamento.</summary>
    public Lancamento? LigouAoExtrato { get; private set; }

    /// <summary>Escolha explícita nas confirmações de pagamento: quando ligada, a parcela
    /// amortizada por valor superior ao original reduz a distância restante até quitar.
    /// Desligada, a parcela se recalcula mantendo o número de parcelas originalmente acordado.</summary>
    public bool ReduzirPrazoNaAmortizacaoExtra { get; init; }

    public ClassePagamentoDaParcela? UltimaClassificacao { get; private set; }

    /// <summary>A leitura do valor pago de uma parcela do cronograma (see <see cref="ClassificarPagamento"/>):
    /// a diferença a mais de um pagamento em atraso vira encargo (juros e multa) e a diferença a
    /// menos de um pagamento antes do vencimento vira desconto nos juros. A <c>Frase</c> diz na tela
    /// a leitura escolhida. A <c>Recusa</c>, quando não nula, é o motivo de nada ser gravado.</summary>
    public sealed record ClassePagamentoDaParcela(decimal Encargo, decimal Desconto, string Frase, string? Recusa);

    public BaixaDePrevistoService(SqliteConnection conn)
    {
        _conn = conn;
        _prev = new PrevistoRepository(conn);
        _lanc = new LancamentoRepository(conn);
        _contas = new ContaRepository(conn);
        _categorias = new CategoriaRepository(conn);
    }

    /// <summary>
    /// valorPago (opcional): o total que saiu no real quando difere do previsto — o valor que
    /// REALMENTE saiu é o que o lançamento grava e o previsto acompanha. Nulo = baixa pelo valor
    /// do previsto.
    /// </summary>
    public Lancamento Baixar(long previstoId, string? dataPagamentoIso = null, bool semPagamentoNoExtrato = false,
        decimal? valorPago = null, long? lancamentoDoExtrato = null)
    {
        // Cleared on every call so a result from an earlier settlement never shows up after a
        // failure or a new insert.
        LigouAoExtrato = null;
        UltimaClassificacao = null;

        var previsto = _prev.Obter(previstoId)
            ?? throw new InvalidOperationException("Compromisso inexistente.");
        if (previsto.Baixado)
            throw new InvalidOperationException(
                "Este compromisso JÁ FOI BAIXADO — o lançamento real existe; nada foi gravado de novo.");
        if (previsto.Tipo == "agenda")
            throw new InvalidOperationException(
                "Lembrete não tem baixa — ele é anotação, não dinheiro; nada dele entra em saldo algum.");

        var contaId = previsto.ContaId
                      ?? throw new InvalidOperationException("Este compromisso não tem conta — informe a conta antes de baixá-lo.");

        var conta = _contas.Obter(contaId);
        if (conta is not null && !conta.Ativa)
            throw new InvalidOperationException(
                $"A conta «{conta.Nome}» está ARQUIVADA — reative-a (Cadastros › Contas) para baixar este compromisso.");

        // Only an exact yyyy-MM-dd date between the years 1900 and 2100 is written to the
        // statement; anything else stops before any write.
        if (!DateTime.TryParseExact(
                previsto.Data, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dataDoCompromisso) ||
            dataDoCompromisso.Year < 1900 || dataDoCompromisso.Year > 2100)
            throw new InvalidOperationException(
                $"Este compromisso tem data impossível ({previsto.Data}) — cancele a série ou " +
                "corrija a origem; a baixa não pode gravar essa data no extrato.");

        if (previsto.ParcelaId is { } parcelaId)
        {
            // The parcel is compared with its positive value, while the compromisso and the user's
            // input may be negative, so only the magnitude is passed on.
            var confirmado = valorPago is { } v ? Math.Abs(v) : (decimal?)null;
            return BaixarParcelaPrevista(previsto, contaId, parcelaId, dataPagamentoIso, semPagamentoNoExtrato, confirmado, lancamentoDoExtrato);
        }

        // A user-picked statement line is honored here only for loan parcels; other compromissos
        // are linked through LigarAoExtrato.
        if (lancamentoDoExtrato.HasValue)
        {
            throw new InvalidOperationException(
                "Este compromisso não é parcela de empréstimo: ligue a linha pela Agenda " +
                "(«Ligar ao extrato»). Nada foi gravado.");
        }

        // O valor pago (opcional) é o que REALMENTE saiu — no mesmo sinal do compromisso.
        // Valor zero ou de outro sinal é erro, não inferência.
        if (valorPago is { } vp && (vp == 0m || previsto.Valor != 0m && Math.Sign(vp) != Math.Sign(previsto.Valor)))
            throw new InvalidOperationException(
                "O valor pago tem de ser maior que zero, do mesmo lado do compromisso. Nada foi gravado.");
        var valor = valorPago ?? previsto.Valor;

        // Sem candidato exato no extrato mas com linhas parecidas, a escolha volta para a pessoa.
        var casador = new CasamentoDeCompromisso(_conn);
        // An exact candidate is not thrown here; it is bound inside the transaction below. Only
        // when there is no exact match but there are similar lines does the choice go back to the
        // user, before anything is written.
        if (!semPagamentoNoExtrato && !EhDeProvento(previstoId))
        {
            var cand = casador.CandidatoNoExtrato(contaId, previsto.Data, valor);
            if (cand is null)
            {
                var sugestoes = casador.CandidatosParaLigar(contaId, previsto.Data, valor);
                if (sugestoes is { Count: > 0 })
                    throw new PagamentoTalvezNoExtratoException(previsto, sugestoes);
            }
        }

        using var tx = _conn.BeginTransaction();
        try
        {
            // The update is guarded by baixado_lancamento_id IS NULL, so a compromisso settled in
            // the meantime keeps its value.
            if (valor != previsto.Valor)
            {
                _conn.Execute(
                    "UPDATE previsto SET valor=@valor WHERE id=@previstoId AND baixado_lancamento_id IS NULL",
                    new { valor, previstoId }, transaction: tx);
            }

            // This runs even when semPagamentoNoExtrato is set or the compromisso is a provento:
            // an exact match in the statement is still reused rather than duplicated. The flag
            // only skips the question about similar lines. The lookup is repeated with tx so the
            // line that gets bound is read in the same transaction as the writes.
            var cand = new CasamentoDeCompromisso(_conn).CandidatoNoExtrato(
                contaId, previsto.Data, valor, tx);
            if (cand is { } candidatoId)
            {
                _prev.Baixar(previstoId, candidatoId, tx);
                if (previsto.CategoriaId is { } catId)
                {
                    // a categoria do compromisso só entra onde a linha do extrato ainda não tem uma
                    _conn.Execute(
                        "UPDATE lancamento SET categoria_id=@cat WHERE id=@id AND categoria_id IS NULL",
                        new { cat = catId, id = candidatoId }, transaction: tx);
                }
                tx.Commit();
                var baixado = _lanc.Obter(candidatoId)!;
                // Set only when an existing line was reused; a freshly inserted line leaves it
                // null.
                LigouAoExtrato = baixado;
                return baixado;
            }
            else
            {
                var l = _lanc.Inserir(Lancamento.Novo(
                    contaId: contaId,
                    data: previsto.Data,
                    valor: valor,
                    categoriaId: previsto.CategoriaId,
                    descricao: previsto.Descricao), tx);

                _prev.Baixar(previstoId, l.Id, tx);
                tx.Commit();
                return l;
            }
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Lê o valor pago de uma parcela: igual à parcela não gera diferença; entrada e parcela
    /// extra se pagam pelo próprio valor; a mais depois do vencimento é encargo; a menos antes
    /// do vencimento é desconto, até os juros da parcela. O resto é recusado, sem gravar.
    /// </summary>
    public BaixaDePrevistoService.ClassePagamentoDaParcela ClassificarPagamento(Parcela parcela, ContratoFinanciamento contrato, decimal pago, string dataIso)
    {
        // dd/mm/aaaa para a pessoa — a data que o banco marcou, não o ISO
        string D(string iso) => iso.Length < 10 ? iso : $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}";
        var br = CultureInfo.GetCultureInfo("pt-BR");
        string F(decimal v) => v.ToString("N2", br);

        // The amount is always the positive value paid, compared with the positive parcel value.
        if (pago <= 0m)
            return new ClassePagamentoDaParcela(0m, 0m, "", "Informe o valor pago, maior que zero. Nada foi gravado.");
        if (pago == parcela.Valor)
            return new ClassePagamentoDaParcela(0m, 0m, "", null);
        // uma entrada ou uma parcela extra se paga pelo valor da própria, sem encargo nem desconto:
        // a inferência de data só vale para as parcelas do cronograma
        if (parcela.Numero < 1 || parcela.Numero > contrato.ParcelasTotal)
        {
            var tipo = parcela.Numero == 0 ? "entrada" : "parcela extra";
            return new ClassePagamentoDaParcela(0m, 0m, "", $"A {tipo} se paga pelo valor dela ({F(parcela.Valor)}). Nada foi gravado.");
        }

        // Only the date part is kept, so a due date with a time still compares against the
        // yyyy-MM-dd payment date.
        var venc = parcela.Vencimento.Length >= 10 ? parcela.Vencimento[..10] : parcela.Vencimento;
        if (pago > parcela.Valor)
        {
            var encargo = pago - parcela.Valor;
            // Dates are compared as yyyy-MM-dd text, which sorts the same as the calendar. Paying
            // more on the due date itself is rejected, because extra is only read as a late
            // charge. Together with the check below, a payment on the due date passes only at the
            // exact parcel value.
            if (string.CompareOrdinal(dataIso, venc) <= 0)
                return new ClassePagamentoDaParcela(encargo, 0m, "",
                    $"O valor pago ({F(pago)}) passa da parcela ({F(parcela.Valor)}) e o pagamento é de {D(dataIso)}, até o vencimento ({D(venc)}): " +
                    "o BRABELIX só lê a diferença como encargo de um pagamento em atraso. Confira o valor ou a data. Nada foi gravado.");
            // Example: parcel 500,00 paid with 520,00 after the due date leaves a charge of 20,00.
            return new ClassePagamentoDaParcela(encargo, 0m,
                $"Pagamento em atraso (venceu em {D(venc)}): a parcela de {F(parcela.Valor)} foi paga com {F(pago)}; a diferença, {F(encargo)}, " +
                "fica como encargo (juros e multa).", null);
        }

        // antecipação só desconta JUROS: a amortização e o saldo devedor não mudam por pagar
        // antes; desconto maior que os juros da parcela é recusado, sem gravar.
        var desconto = parcela.Valor - pago;
        // Example: parcel 500,00 with interest 30,00, paid 480,00 before the due date, gives a
        // discount of 20,00 and is accepted. Paid 450,00, the discount of 50,00 exceeds the
        // interest and is refused.
        if (string.CompareOrdinal(dataIso, venc) >= 0)
            return new ClassePagamentoDaParcela(0m, desconto, "",
                $"O valor pago ({F(pago)}) é menor que a parcela ({F(parcela.Valor)}) e o pagamento é de {D(dataIso)}, no vencimento ou depois ({D(venc)}): " +
                "o BRABELIX só lê a diferença como desconto de um pagamento adiantado. Confira o valor ou a data. Nada foi gravado.");
        var juros = new FinanciamentoService(_conn).Decompor(contrato, parcela).Juros;
        if (desconto > juros)
            return new ClassePagamentoDaParcela(0m, desconto, "",
                $"O desconto ({F(desconto)}) passa dos juros da parcela ({F(juros)}): o pagamento adiantado desconta só os juros. " +
                "Confira o valor pago. Nada foi gravado.");
        return new ClassePagamentoDaParcela(0m, desconto,
            $"Pagamento adiantado (vence em {D(venc)}): a parcela de {F(parcela.Valor)} foi paga com {F(pago)}; a diferença, {F(desconto)}, " +
            "é desconto nos juros (a amortização e o saldo devedor ficam como estavam).", null);
    }

    /// <summary>
    /// Returns null when the compromisso is not a parcel, or when its parcel or contract no longer
    /// exists.
    /// </summary>
    public BaixaDePrevistoService.ClassePagamentoDaParcela ClassificarPagamentoDoCompromisso(long previstoId, decimal pago, string dataIso)
    {
        if (_prev.Obter(previstoId)?.ParcelaId is not { } parcelaId)
            return null;

        var parcela = new ParcelaRepository(_conn).Obter(parcelaId);
        var contrato = parcela is null
            ? null
            : new ContratoFinanciamentoRepository(_conn).Obter(parcela.ContratoId);

        return parcela is not null && contrato is not null
            ? ClassificarPagamento(parcela!, contrato!, pago, dataIso)
            : null;
    }

    /// <summary>O compromisso é de provento (provento_compromisso)? Provento recebe-se pelo
    /// botão dele, não pela baixa nem pela ligação.</summary>
    private bool EhDeProvento(long previstoId) =>
        _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM provento_compromisso WHERE previsto_id=@previstoId",
            new { previstoId }) > 0;

    /// <summary>
    /// Liga o compromisso a uma linha que já está no extrato. A parcela de contrato é quitada
    /// por essa linha, com o pagamento real decomposto em seguro e taxa, amortização e juros;
    /// o compromisso avulso baixa na linha e passa a ter o valor real dela.
    /// </summary>
    public Lancamento LigarAoExtrato(long previstoId, long lancamentoId)
    {
        // All checks and writes of the link run inside one Atomico.Executar call.
        return Atomico.Executar(_conn, "ligar_ao_extrato", () =>
        {
            LigouAoExtrato = null;
            var previsto = _prev.Obter(previstoId)
                ?? throw new InvalidOperationException("Compromisso inexistente.");
            if (previsto.Baixado)
                throw new InvalidOperationException(
                    "Este compromisso JÁ FOI BAIXADO: nada foi ligado (ele não se quita duas vezes).");
            if (previsto.Tipo == "agenda")
                throw new InvalidOperationException(
                    "Lembrete não tem baixa: ele é anotação, não dinheiro.");
            if (EhDeProvento(previstoId))
                throw new InvalidOperationException(
                    "Este compromisso é de provento: receba-o pelo botão «Dividendo» ou «JCP».");
            var contaId = previsto.ContaId
                ?? throw new InvalidOperationException(
                    "Este compromisso não tem conta: informe a conta antes de ligá-lo.");

            var linha = _conn.QuerySingleOrDefault<(long Id, long ContaId, string Data, string Valor, long? TransferenciaId, long? ParcelaId)>(
                """
                SELECT id, conta_id, data, valor, transferencia_id, parcela_id
                FROM lancamento WHERE id=@lancamentoId
                """, new { lancamentoId });
            // With no row, QuerySingleOrDefault returns the default tuple, so Id 0 means the line
            // is gone.
            if (linha.Id == 0)
                throw new InvalidOperationException("Esta linha do extrato não existe mais.");
            if (linha.ContaId != contaId)
                throw new InvalidOperationException(
                    "Esta linha é de outra conta: o compromisso só se liga a um pagamento da conta dele.");
            if (linha.TransferenciaId is not null)
                throw new InvalidOperationException(
                    "Esta linha é parte de uma transferência entre contas suas: ela não paga compromisso.");
            // o valor real tem de ser da MESMA natureza do compromisso: uma compra prevista não
            // se quita com um estorno (entrada positiva), e um recebimento previsto não se quita
            // com uma saída.
            var valorReal = decimal.Parse(linha.Valor, NumberStyles.Number, CultureInfo.InvariantCulture);
            // linha zero nunca é pagamento: mesmo com sinal igual ao do compromisso um 0,00 não
            // quita nada
            if (valorReal == 0m || (previsto.Valor != 0m && Math.Sign(valorReal) != Math.Sign(previsto.Valor)))
                throw new InvalidOperationException(
                    previsto.Valor < 0m
                        ? "O compromisso é uma saída e esta linha é uma entrada: escolha o pagamento."
                        : "O compromisso é uma entrada e esta linha é uma saída: escolha o recebimento.");
            // uma linha do extrato quita no máximo UM compromisso: já ligada a parcela ou já
            // baixando outro previsto, ela é recusada
            if (linha.ParcelaId is not null
                || _prev.BaixadoPor(lancamentoId) is not null
                || _conn.ExecuteScalar<long>("SELECT count(*) FROM parcela WHERE lancamento_id=@lancamentoId",
                    new { lancamentoId }) > 0)
                throw new InvalidOperationException(
                    "Esta linha do extrato já quita outro compromisso: nada foi ligado " +
                    "(o mesmo pagamento não quita duas vezes).");

            if (previsto.ParcelaId is { } parcelaId)
            {
                var pr = new ParcelaRepository(_conn);
                var ra = pr.Obter(parcelaId)
                    ?? throw new InvalidOperationException("A parcela deste compromisso não existe mais.");
                if (ra.Pago)
                    throw new InvalidOperationException(
                        $"A parcela {ra.Numero} já está paga: nada foi ligado.");

                // entrada e pagamento extraordinário não são parcelas do cronograma: baixam-se
                // na tela do bem
                var cr = new ContratoFinanciamentoRepository(_conn);
                var contratoDa = (cr.Obter(ra.ContratoId)
                    ?? throw new InvalidOperationException("O contrato desta parcela não existe mais."));
                // Only scheduled parcels 1..ParcelasTotal can be linked here.
                if (ra.Numero < 1 || ra.Numero > contratoDa.ParcelasTotal)
                    throw new InvalidOperationException(
                        "A entrada e o pagamento extraordinário se baixam na tela do bem (Investimentos › Financiamento), pelo pagamento do extrato.");

                // o pagamento real se decompõe: seguro e taxa da parcela primeiro, a amortização
                // até a da tabela e o resto como juros. Pagou menos que seguro+taxa é descasamento
                // do que está sendo ligado: nada se grava.
                var amorRecalc = -valorReal;
                var split = new FinanciamentoService(_conn).Decompor(contratoDa, ra);
                if (amorRecalc < split.SeguroTaxa)
                    throw new InvalidOperationException(
                        $"O pagamento ({amorRecalc.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}) é menor que o seguro e a taxa da parcela: confira se é esta a linha.");
                // Worked split: a line of -1000,00 gives amorRecalc 1000; with SeguroTaxa 50 and
                // table amortization 700, amortization is min(700, 950) = 700 and interest 250. A
                // line of -600,00 gives min(700, 550) = 550 and interest 0, so a short payment
                // cuts amortization first and interest is never negative.
                var amorCanon = Math.Min(split.Amortizacao, amorRecalc - split.SeguroTaxa);
                var jurCanon = amorRecalc - split.SeguroTaxa - amorCanon;
                pr.AtualizarRecalculo(ra.Id, amorRecalc, amorCanon, jurCanon, null);
                // The previsto takes the real value before the schedule marks the parcel paid by
                // this line.
                _conn.Execute(
                    "UPDATE previsto SET valor=@realizado WHERE id=@previstoId AND baixado_lancamento_id IS NULL",
                    new { realizado = valorReal, previstoId });
                // a parcela fica paga por esta linha do extrato
                new CronogramaDoContratoService(_conn).Baixar(
                    contratoDa.Id, lancamentoId, new[] { ra.Numero });
            }
            else
            {
                // o compromisso avulso baixa na linha escolhida e o valor do previsto passa a ser
                // o real: resumo, alertas e sobra medem o que saiu de verdade
                _conn.Execute(
                    "UPDATE previsto SET valor=@realizado WHERE id=@previstoId AND baixado_lancamento_id IS NULL",
                    new { realizado = valorReal, previstoId });
                _prev.Baixar(previstoId, lancamentoId);
                if (previsto.CategoriaId is { } catId)
                {
                    _conn.Execute(
                        "UPDATE lancamento SET categoria_id=@cat WHERE id=@id AND categoria_id IS NULL",
                        new { cat = catId, id = lancamentoId });
                }
            }
            var liga = _lanc.Obter(lancamentoId)!;
            LigouAoExtrato = liga;
            return liga;
        });
    }

    /// <summary>
    /// Desfaz o pagamento de uma parcela de contrato sem bem. Parcela paga por ligação a uma
    /// linha do extrato volta pelo desfazer da ligação; parcela paga pelos lançamentos gravados
    /// aqui volta a pendente, o compromisso volta a aberto e esses lançamentos saem. Pagamento
    /// importado ou conferido com o extrato não se desfaz por aqui.
    /// </summary>
    public void DesfazerPagamentoDaParcela(long parcelaId)
    {
        var parcela = new ParcelaRepository(_conn).Obter(parcelaId)
            ?? throw new InvalidOperationException("Esta parcela não existe mais.");
        if (!parcela.Pago)
            throw new InvalidOperationException(
                $"A parcela {parcela.Numero} não está paga: nada a desfazer.");
        var contrato = new ContratoFinanciamentoRepository(_conn).Obter(parcela.ContratoId)
            ?? throw new InvalidOperationException("O contrato desta parcela não existe mais.");
        if (contrato.BemId is not null)
            throw new InvalidOperationException(
                "O pagamento do financiamento de um bem se desfaz na tela do bem. Nada mudou.");
        if (!contrato.Ativa)
            throw new InvalidOperationException(
                $"O contrato «{contrato.Descricao}» está encerrado: o pagamento dele não se desfaz. Nada mudou.");
        // Parcels numbered above the schedule come from extra amortization or recorded payments,
        // which already recalculated the schedule.
        if (parcela.Numero > contrato.ParcelasTotal)
            throw new InvalidOperationException(
                "Amortização extra e pagamento registrado já recalcularam o cronograma: não se desfazem por aqui. Nada mudou.");

        var linhas = _conn.Query<(long Id, string? Descricao, string? IdExterno, long Conciliado)>(
            "SELECT id, descricao, id_externo, COALESCE(conciliado,0) FROM lancamento WHERE parcela_id=@parcelaId",
            new { parcelaId }).ToList();
        // A parcel marked paid with no line has nothing to delete or unlink.
        if (linhas.Count == 0)
            throw new InvalidOperationException(
                $"A parcela {parcela.Numero} foi marcada como paga sem lançamento no extrato: não há pagamento a desfazer aqui. Nada mudou.");

        var previsto = _prev.DaParcela(parcelaId);
        // lançamentos que não nasceram da baixa desta parcela são uma ligação ao extrato
        if (!linhas.All(l => (l.Descricao ?? "").StartsWith(contrato.Descricao + " — ", StringComparison.Ordinal)))
        {
            if (previsto is null)
                throw new InvalidOperationException(
                    $"O compromisso da parcela {parcela.Numero} não existe mais. Nada mudou.");
            DesfazerLigacao(previsto.Id, linhas[0].Id);
            return;
        }

        if (linhas.Any(l => l.IdExterno is not null))
            throw new InvalidOperationException(
                "Este pagamento veio do extrato da instituição: para desfazer, desfaça a importação. Nada mudou.");
        if (linhas.Any(l => l.Conciliado != 0))
            throw new InvalidOperationException(
                "Este pagamento está conferido com o extrato: tire a conferência no Extrato antes de desfazer. Nada mudou.");

        // The previsto and the parcela drop their reference to the rows before those rows are
        // deleted, so nothing is left pointing at a removed lancamento.
        Atomico.Executar(_conn, "desfazer_pagamento_da_parcela", () =>
        {
            // Every previsto of this parcel reopens with the original value, as an outflow
            // (negative), replacing whatever real value the payment had written.
            _conn.Execute(
                "UPDATE previsto SET baixado_lancamento_id=NULL, valor=@v WHERE parcela_id=@parcelaId",
                new { v = -parcela.Valor, parcelaId });
            _conn.Execute(
                "UPDATE parcela SET pago=0, lancamento_id=NULL, data_pagamento=NULL WHERE id=@parcelaId",
                new { parcelaId });
            _conn.Execute(
                "DELETE FROM lancamento WHERE parcela_id=@parcelaId",
                new { parcelaId });
        });
    }

    /// <summary>
    /// Desfaz a ligação de um compromisso a uma linha do extrato. A linha que paga uma parcela
    /// de contrato se desfaz pelo cronograma do contrato; as demais, pelo casador.
    /// </summary>
    public bool DesfazerLigacao(long previstoId, long lancamentoId)
    {
        var previsto = _prev.Obter(previstoId);
        // The contract schedule is used only when the compromisso is a parcel and the line is
        // actually some parcel's lancamento_id; every other case goes to the matcher.
        if (previsto is not null && previsto.ParcelaId is not null
            && _conn.ExecuteScalar<long>(
                "SELECT count(*) FROM parcela WHERE lancamento_id=@lancamentoId",
                new { lancamentoId }) > 0)
        {
            return new CronogramaDoContratoService(_conn).Desfazer(lancamentoId) > 0;
        }

        return new CasamentoDeCompromisso(_conn).DesfazerLigacao(previstoId, lancamentoId);
    }

}
