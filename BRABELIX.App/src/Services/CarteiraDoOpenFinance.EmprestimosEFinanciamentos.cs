using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O BRABELIX em seu padrão — aplicação/saldo pelo que a CONTA mostra, dívida de cartão na fatura, financiamento
/// por parcelas — com o Open Finance assessorando: compara o informado, explica a diferença, e cria o que falta.
/// </summary>
/// <remarks>
/// Nada de chave dupla: o saldo da carteira é o da conta ligada; aplicação sem conta só completa o vínculo de
/// uma cadastrada antiga, nunca vira saldo.
/// </remarks>
public sealed partial class CarteiraDoOpenFinance
{
    /// <summary>Adota uma aplicação JÁ cadastrada, mas SEM conta, colando a conta de destino que já conhecemos.
    /// Devolve se adotou (nada, se a aplicação já tem conta).</summary>
    public bool AdotarContaSeOrfa(long aplicacaoId, long contaId) =>
        Dapper.SqlMapper.Execute(_conn, "UPDATE aplicacao_financeira SET conta_id=@c WHERE id=@id AND conta_id IS NULL",
            new { c = contaId, id = aplicacaoId }) > 0;

    /// <summary>Investimento de Open Finance ligado a uma aplicação que ainda está sem conta: devolve se ele está
    /// órfão — para a tela oferecer «Adotar a conta».</summary>
    public bool TemOrfa(JsonElement inv)
    {
        var id = S(inv, "id");
        if (id is null || id.Length == 0) return false;
        var vinculo = _vinculos.Obter("of-inv:" + id);
        // Only a link whose target is an application counts; a contract link with the same id is
        // ignored.
        if (vinculo is null || vinculo.Value.tipo != "aplicacao") return false;
        return Dapper.SqlMapper.ExecuteScalar<long>(_conn,
            "SELECT count(*) FROM aplicacao_financeira WHERE id=@id AND conta_id IS NULL",
            new { id = vinculo.Value.alvoId }) > 0;
    }

    /// <summary>Adota a aplicação, do VÍNCULO — não do texto.</summary>
    /// <remarks>Devolve se havia algo a adotar: nada acontece, se a aplicação já tem conta — e as cadastradas à mão, sem
    /// vínculo, nem aparecem aqui: que a instituição passe a mandar mais uma conta não desfaz uma decisão deliberada.</remarks>
    public bool AdotarOrfa(JsonElement inv, long contaId)
    {
        var id = S(inv, "id");
        if (id is null || id.Length == 0) return false;
        var vinculo = _vinculos.Obter("of-inv:" + id);
        if (vinculo is null || vinculo.Value.tipo != "aplicacao") return false;
        // The UPDATE keeps conta_id IS NULL, so an application that already has an account is
        // never overwritten.
        return AdotarContaSeOrfa(vinculo.Value.alvoId, contaId);
    }

    /// <summary>Tipo de crédito rotativo (cheque especial, adiantamento): o uso VIRA menos na conta ligada e os
    /// juros caem como lançamento na própria conta — cadastrar como financiamento seria dívida fantasma dupla com o
    /// que já está no saldo e nos gastos. A informação vale, não o escarcéu.</summary>
    public static bool EhRotativo(JsonElement loan)
    {
        // `type` que não diz nada aproveitável vem como "NOT_INFORMED": não impede olhar as outras marcas —
        // se ele só entrasse quando NÃO era NOT_INFORMED, marca boa depois dele seria esquecida.
        foreach (var campo in new[] { "type", "productSubTypeCategory", "productName", "kind", "productType" })
        {
            var v = S(loan, campo);
            if (v is null || v.Length == 0) continue;
            // Matching is by substring in upper case, so any field containing a mark in any case
            // counts.
            if (MarcasDeRotativo.Any(m => v.ToUpperInvariant().Contains(m))) return true;
        }
        return false;
    }

    /// <summary>O que já sabemos do saldo do contrato: pelas parcelas pagas (o BRABELIX) e pelo que a instituição informa,
    /// com a data do saldo — a informação a mais é mostrada por inteiro, não calada.</summary>
    public ConferenciaDeEmprestimo ConferirEmprestimo(JsonElement loan, bool podeGravar = true)
    {
        var contratoId = S(loan, "id") ?? "";
        var info = SaldoDevedorDe(loan);
        if (EhRotativo(loan))
        {
            // A informação vale: o uso informado pela instituição é mostrado, mas nada é cadastrado.
            var aviso = VozDoRotativo + (info is { } emUso && emUso > 0
                ? " · em uso segundo a instituição: " + Fmt(emUso) + VozDoRotativoEmUso
                : " · sem uso hoje");
            return new ConferenciaDeEmprestimo(aviso, false, null, false);
        }

        // O crédito de empréstimo do EXTRATO chegou antes do Open Finance: o contrato da instituição LIGA a quem
        // ele é — o saldo que o extrato já mostrava não volta a aparecer em dobro.
        if (podeGravar) AdotarEmprestimoCadastradoPeloExtrato(loan);

        var vinculo = _vinculos.Obter("of-loan:" + contratoId);
        if (vinculo is not null && _vinculos.AlvoExiste(vinculo.Value.tipo, vinculo.Value.alvoId))
        {
            var contrato = _contratos.Obter(vinculo.Value.alvoId);
            // A instituição informa saldo zero e o contrato ainda deve pelas parcelas, sem saldo informado válido:
            // o BRABELIX aceita o zero, no dia da quitação.
            if (podeGravar && info is 0m && !FinanciamentoService.SaldoInformadoVale(contrato)
                && new FinanciamentoService(_conn).SaldoDevedorRestante(contrato) != 0m)
            {
                new FinanciamentoService(_conn).AceitarSaldoInformado(contrato.Id, 0m, DiaDaQuitacao(loan));
                contrato = _contratos.Obter(vinculo.Value.alvoId);
            }
            var restante = new FinanciamentoService(_conn).SaldoDevedorRestante(contrato); // já quitado pela instituição, sai 0
            var fonte = FinanciamentoService.SaldoInformadoVale(contrato)
                ? "informado pela instituição em " + DataDoDominio.ParaTela(contrato.SaldoInformadoEm![..10]) + ", menos o que foi pago depois"
                : "principal, pelas parcelas pagas";
            var status = $"ligado a «{contrato.Descricao}» · saldo devedor no BRABELIX ({fonte}): {Fmt(restante)} × instituição: {(info is { } v ? Fmt(v) : "—")}";
            // Taxa ZERO num contrato de verdade, sem taxa informada pela instituição: as parcelas ligadas estão
            // sem juros, e isso é dito.
            var taxaLida = DinheiroDigitado.LerTaxa(contrato.Taxa ?? "");
            // The warning appears only when the stored rate reads as exactly zero and the
            // institution has not reported one.
            if (taxaLida is { EhOk: true, Valor: 0m } && SemTaxa(loan))
                status += " · taxa não informada: este contrato nasceu com taxa zero, e as parcelas estão sem juros; confira a taxa e as parcelas com a instituição";
            // A diferença nunca é calada, nem tratada como certeza: o informado pela instituição pode trazer
            // juros/seguro que a cota de amortização não pega.
            var diverge = info is { } iv && Math.Abs(iv - restante) > 0.005m;
            status += diverge
                ? " · difere — «Aceitar o saldo informado» põe no BRABELIX o número da instituição; ou baixe as pagas em Investimentos › Financiamento (SAC/PRICE)"
                : " · confere";
            return new ConferenciaDeEmprestimo(status, false, vinculo.Value.alvoId, diverge);
        }
        // An existing contract found this way is only reported; the link is made by
        // CriarFinanciamento.
        if (ContratoQueJaExiste(loan, null) is { } jaTem)
            return new ConferenciaDeEmprestimo($"ainda não ligado · o BRABELIX já tem «{jaTem.descricao}», com o mesmo valor contratado ({Fmt(N(loan, "contractAmount") ?? 0)}): " +
                "«Criar financiamento» liga este contrato da instituição a ele, sem criar outro", true, null, false);
        if (SemTaxa(loan))
            return new ConferenciaDeEmprestimo("ainda não ligado · " + VozTaxaNaoInformada, true, null, false, PedeTaxa: true);
        return new ConferenciaDeEmprestimo("ainda não ligado — «Criar financiamento» cadastra o contrato com as parcelas (as já pagas segundo a instituição entram pagas)", true, null, false);
    }

    /// <summary>A instituição informa o SALDO DEVEDOR deste contrato: usar o número dela, com a data, em vez de
    /// subtrair o que já foi PAGO DO PRINCIPAL (isso só é saldo se todo pagamento tiver cota de amortização).</summary>
    public string AceitarSaldoInformado(JsonElement loan)
    {
        // Every link key is built from this id, so a loan without one cannot be created or
        // matched.
        var loanId = S(loan, "id") ?? throw new InvalidOperationException("O empréstimo veio sem id.");
        var v = _vinculos.Obter("of-loan:" + loanId);
        if (v is null || !_vinculos.AlvoExiste(v.Value.tipo, v.Value.alvoId))
            throw new InvalidOperationException("Este empréstimo ainda não está no BRABELIX — use «Criar financiamento» antes.");
        if (SaldoDevedorDe(loan) is not { } info)
            throw new InvalidOperationException("A instituição não informou o saldo devedor deste contrato.");
        var contrato = _contratos.Obter(v.Value.alvoId);
        var dia = DiaDoSaldo(loan);
        var antes = new FinanciamentoService(_conn).AceitarSaldoInformado(contrato.Id, info, dia);
        return $"Saldo devedor de «{contrato.Descricao}»: o BRABELIX passa a usar {Fmt(info)}, informado pela instituição em {DataDoDominio.ParaTela(dia)} " +
               $"(antes, pelas parcelas pagas: {Fmt(antes)}). As parcelas em aberto continuam na agenda; o que for pago daqui em diante abate deste saldo. " +
               "Para voltar ao cálculo pelas parcelas: Investimentos › Financiamento (SAC/PRICE) › «Voltar ao saldo calculado».";
    }

    // O dia do saldo informado: a data que a instituição mandou, nunca depois de hoje (sem data, hoje).
    public string DiaDoSaldo(JsonElement loan)
    {
        var d = Dia(S(loan, "date"));
        // A missing or future date becomes today, so an informed balance is never dated ahead.
        return d is null || string.CompareOrdinal(d, _hojeIso) > 0 ? _hojeIso : d;
    }

    // O dia do PAGAMENTO QUE QUITOU (settlementDate) quando informado e não futuro; senão, o dia do saldo (DiaDoSaldo).
    public string DiaDaQuitacao(JsonElement loan)
    {
        var d = Dia(S(loan, "settlementDate"));
        // A future settlement date falls back to the balance day, which is itself capped at today.
        return d is null || string.CompareOrdinal(d, _hojeIso) > 0 ? DiaDoSaldo(loan) : d;
    }

    /// <summary>Os DIAS em que o contrato FOI PAGO, segundo a instituição (payments.releases, sem os pagamentos
    /// fora de parcela), em ordem cronológica.</summary>
    public static IReadOnlyList<string> DatasDosPagamentos(JsonElement loan)
    {
        if (loan.ValueKind != JsonValueKind.Object
            || !loan.TryGetProperty("payments", out var payments) || payments.ValueKind != JsonValueKind.Object
            || !payments.TryGetProperty("releases", out var rel) || rel.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return rel.EnumerateArray()
            .Where(r => !r.TryGetProperty("isOverParcelPayment", out var o) || o.ValueKind != JsonValueKind.True)
            .Select(r => Dia(S(r, "paidDate")))
            .Where(d => d is not null).Select(d => d!).OrderBy(d => d, StringComparer.Ordinal).ToList();
    }

    /// <summary>O SISTEMA DE AMORTIZAÇÃO que a instituição declara (SAC ou PRICE) — PRICE e SAC dão cronogramas
    /// totalmente diferentes; sistema desconhecido vira PRICE, com aviso.</summary>
    public static (string sistema, string aviso) SistemaDe(JsonElement loan)
    {
        var s = (S(loan, "amortizationScheduled") ?? "").Trim().ToUpperInvariant();
        return s switch
        {
            "SAC" => ("sac", " · sistema SAC, informado pela instituição"),
            "PRICE" or "" => ("price", ""),
            _ => ("price", " · a instituição informa o sistema «" + s.ToLowerInvariant() + "»; o BRABELIX monta o cronograma em PRICE — confira as parcelas"),
        };
    }

    /// <summary>Taxa MENSAL efetiva informada pela instituição em interestRates, em % ao mês: a linha pré-fixada
    /// (sem parte pós-fixada), com a periodicidade do dado. Anual efetiva é convertida composta; juro SIMPLES ou
    /// taxa NOMINAL anual é dividida por 12. null se nenhuma linha servir.</summary>
    public static decimal? TaxaMensalInformada(JsonElement loan)
    {
        if (loan.ValueKind != JsonValueKind.Object
            || !loan.TryGetProperty("interestRates", out var rates) || rates.ValueKind != JsonValueKind.Array) return null;
        foreach (var r in rates.EnumerateArray())
        {
            // taxa zero ou ausente não conta: passa à próxima linha
            if (N(r, "preFixedRate") is not { } taxa || taxa <= 0) continue;
            // Pré e pós fixada não se SOMAM: linha com parte pós-fixada (TR, IPCA) fica de fora.
            if (N(r, "postFixedRate") is { } pos && pos != 0) continue;
            var per = (S(r, "taxPeriodicity") ?? "").Trim().ToUpperInvariant();
            var tipo = (S(r, "interestRateType") ?? "").Trim().ToUpperInvariant();
            var tributo = (S(r, "taxType") ?? "").Trim().ToUpperInvariant();
            // Juro simples ou taxa NOMINAL não é juro efetivo: a anual se divide por 12, sem capitalizar.
            bool simples = tipo is "SIMPLE" or "SIMPLES" || tributo == "NOMINAL";
            // Unknown periodicity gives null, so the line is skipped and the next one tried.
            decimal? m = per switch
            {
                "MONTHLY" or "AM" or "MENSAL" => taxa,
                // Anual efetiva capitaliza: (1 + a)^(1/12) - 1. Simples fica linear.
                "YEARLY" or "AA" or "ANUAL" when !simples => (decimal)(Math.Pow(1d + (double)taxa, 1d / 12) - 1),
                "YEARLY" or "AA" or "ANUAL" => taxa / 12,
                _ => null,
            };
            // The rate arrives as a fraction (0.01) and is returned as a percentage (1.0). The
            // first usable line wins; later lines are not looked at.
            if (m is decimal v) return Math.Round(v * 100, 4);
        }
        return null;
    }

    /// <summary>Taxa mensal ESTIMADA pela parcela: a taxa que faz n parcelas iguais (PRICE) pagarem o PRINCIPAL todo.
    /// Chute para o campo, a ser conferido na tela. 0 se as parcelas nem cobrem o principal.</summary>
    public static decimal TaxaMensalImplicita(decimal principal, int n, decimal parcela)
    {
        // parcela*n <= principal means no positive rate can make the instalments pay the
        // principal, so 0 is returned instead of running the search.
        if (principal <= 0 || n <= 0 || parcela <= 0 || parcela * n <= principal) return 0m;
        // f(i) is the PRICE instalment for rate i minus the given instalment; it increases with i,
        // so bisection on [0, 0.5] finds the root. At i near 0 the payment tends to principal/n,
        // below the instalment because parcela*n > principal, so f starts negative.
        double f(double i) => (double)principal * i / (1 - Math.Pow(1 + i, -n)) - (double)parcela; // crescente em i
        double lo = 0d, hi = 0.5d;
        // 200 halvings of a 0.5-wide interval shrink it far below decimal rounding; a root above
        // 50% a month is never found and the result stays near 50%.
        for (int k = 0; k < 200; k++)
        {
            double mid = (lo + hi) / 2;
            if (f(mid) > 0) hi = mid; else lo = mid;
        }
        // The midpoint of the final bracket, as a percentage with 4 decimals: 0.0123456 becomes
        // 1.2346.
        return Math.Round((decimal)((lo + hi) / 2) * 100, 4);
    }

    /// <summary>Cria o financiamento (contrato com cronograma, parcelas previstas e agenda) com TODAS as parcelas,
    /// e baixa, sem débito (são do passado), as que a instituição já tem como pagas — inclusive a quitação (saldo zerado).</summary>
    public string CriarFinanciamento(JsonElement loan, long contaPagadoraId, long? pessoaId, string conector, decimal? taxaMensalDaPessoa = null)
    {
        var loanId = S(loan, "id") ?? throw new InvalidOperationException("O empréstimo veio sem id.");
        if (EhRotativo(loan))
            throw new InvalidOperationException("Cheque especial e adiantamento são limite rotativo: não há contrato com parcelas a criar — o uso já está no saldo da conta.");
        // Já ligado a um contrato que ainda existe: nada a criar.
        var jaTemVinculo = _vinculos.Obter("of-loan:" + loanId);
        if (jaTemVinculo is not null && _vinculos.AlvoExiste(jaTemVinculo.Value.tipo, jaTemVinculo.Value.alvoId))
            return "Este financiamento já está no BRABELIX.";
        // O crédito de empréstimo do EXTRATO já tinha cadastrado o contrato: o da instituição LIGA a quem ele é,
        // NÃO cria um de novo.
        if (AdotarEmprestimoCadastradoPeloExtrato(loan) is { } deOutro)
            return "Este empréstimo já estava no BRABELIX, cadastrado pelo crédito do extrato («" +
                   _contratos.Obter(deOutro)?.Descricao + "»): o contrato da instituição foi ligado a ele, e nada foi criado em dobro.";
        if (ContratoQueJaExiste(loan, pessoaId) is { } jaExiste)
        {
            _vinculos.Definir("of-loan:" + loanId, "contrato", jaExiste.id);
            return "Este empréstimo já estava no BRABELIX («" + jaExiste.descricao + "», com o mesmo valor contratado): " +
                   "o contrato da instituição foi ligado a ele, e nada foi criado em dobro. A conferência do saldo devedor passa a comparar os dois.";
        }

        var amount = N(loan, "contractAmount") ?? throw new InvalidOperationException("A instituição não informou o valor contratado.");
        var installments = loan.ValueKind == JsonValueKind.Object && loan.TryGetProperty("installments", out var ins) && ins.ValueKind == JsonValueKind.Object ? ins : default;
        var paid = installments.ValueKind == JsonValueKind.Object ? I(installments, "paidInstallments") ?? 0 : 0; // sem o campo, nenhuma paga
        // Parcelas mensais, com rótulo esclarecedor quando a instituição não diz que são mensais.
        var (n, rotuloN) = ParcelasMensais(loan, installments);
        var parcela = N(loan, "nextInstallmentAmount");
        // A taxa que a instituição publica (interestRates), para a mensagem.
        var taxaExplicitaMensal = TaxaMensalInformada(loan);
        // Prioridade: a TAXA DO CONTRATO; sem ela, a que a pessoa digitou.
        var taxaDoContrato = TaxaDoContrato(loan, amount, n);
        var taxaInformada = taxaDoContrato ?? taxaMensalDaPessoa;
        var (sistema, avisoSistema) = SistemaDe(loan);
        var primeira = Dia(S(loan, "firstInstallmentDueDate"));
        // Without a first due date the contract date is the start, then today. With one, the start
        // is one month earlier, so the first scheduled instalment falls on that due date.
        var inicio = primeira is null ? (Dia(S(loan, "contractDate")) ?? _hojeIso)
            : DateTime.ParseExact(primeira, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(-1).ToString("yyyy-MM-dd");

        var descricao = ((S(loan, "productName") ?? S(loan, "type") ?? "empréstimo").Trim()) + " · " + conector
                      + " · " + RotuloDoContrato(loan);
        // The description includes the contract number, so an active contract with the same
        // description means another connection already brought it; this is checked only when a
        // number exists, because the "#id" label is per connection.
        if (S(loan, "contractNumber") is { Length: > 0 } numContrato
            && _conn.QueryFirstOrDefault<long?>("SELECT id FROM contrato_financiamento WHERE descricao=@descricao AND ativa=1 ORDER BY id LIMIT 1", new { descricao }) is { } chegouOutro)
        {
            // Outra conexão já trouxe este contrato: a descrição carrega o número do contrato, e liga-se a ele.
            _vinculos.Definir("of-loan:" + loanId, "contrato", chegouOutro);
            return $"O contrato «{descricao}» já está no BRABELIX (chegou por outra conexão): esta conexão foi ligada a ele — nada foi criado em dobro.";
        }
        // This check comes after the duplicate checks, so linking to an existing contract never
        // needs a rate.
        if (taxaInformada is null)
            // A mesma voz da conferência, com inicial maiúscula.
            throw new InvalidOperationException(char.ToUpperInvariant(VozTaxaNaoInformada[0]) + VozTaxaNaoInformada[1..] + ". Nada foi criado.");

        var criado = new FinanciamentoService(_conn).CriarComCronograma(descricao, sistema, amount, n,
            taxaInformada.Value.ToString("0.####", CultureInfo.InvariantCulture), inicio, contaPagadoraId,
            null, null, null, pessoaId: pessoaId);
        var pv = _parcelas.DoContrato(criado.Id);
        // Saldo INFORMADO zero quita o contrato: todas as parcelas saem pagas.
        var quitadoEmInfo = SaldoDevedorDe(loan) is { } qi && qi == 0m;
        // A reported balance of zero overrides paidInstallments, so every instalment from 1 to n
        // is settled.
        if (quitadoEmInfo) paid = n;
        // As datas REAIS dos pagamentos, segundo a instituição: usadas, em ordem cronológica, só quando a
        // quantidade bate com a de parcelas pagas.
        var datasPagas = quitadoEmInfo ? [] : DatasDosPagamentos(loan);
        // The real payment dates are used only when their count equals the paid count; otherwise
        // the k-th date could land on the wrong instalment, so scheduled due dates are used.
        var usarDatas = !quitadoEmInfo && datasPagas.Count == paid && paid > 0;
        var k = 0; var numAdiantadas = 0;
        // A baixa NUNCA fica depois do DIA DO SALDO: vencimento posterior vira esse dia, e é contado para o aviso.
        var diaDoSaldo = DiaDoSaldo(loan);
        // Instalment numbers outside 1..paid stay open; with paid = 0 nothing is settled.
        foreach (var parc in pv.Where(x => x.Numero >= 1 && x.Numero <= paid).OrderBy(x => x.Numero))
        {
            // The dates are sorted ascending and the instalments by number, so the earliest
            // payment settles instalment 1.
            var diaBaixa = usarDatas ? datasPagas[k++] : parc.Vencimento;
            // ISO yyyy-MM-dd strings compare in date order with ordinal comparison, which is what
            // keeps the payment date no later than the balance date here and in DiaDoSaldo.
            if (string.CompareOrdinal(diaBaixa, diaDoSaldo) > 0) { diaBaixa = diaDoSaldo; numAdiantadas++; }
            _baixas.Baixar(parc.Id, null, criado.Id, null, diaBaixa, Array.Empty<(string, decimal)>());
            // As previsões da parcela baixada saem da agenda.
            _conn.Execute("DELETE FROM previsto WHERE parcela_id=@pid AND baixado_lancamento_id IS NULL", new { pid = parc.Id });
        }
        // Quitado segundo a instituição: o saldo zero é aceito no dia da quitação.
        if (quitadoEmInfo) _ = new FinanciamentoService(_conn).AceitarSaldoInformado(criado.Id, 0m, DiaDaQuitacao(loan));
        // The link is written last, so a failure while creating or settling leaves no link to a
        // half-built contract.
        _vinculos.Definir("of-loan:" + loanId, "contrato", criado.Id);
        return $"Financiamento «{descricao}» criado: {Fmt(amount)} em {Plural.De(n, "parcela mensal", "parcelas mensais")}{rotuloN}" +
               $"{avisoSistema}" +
               $"{(taxaExplicitaMensal is decimal te ? " · taxa mensal informada pela instituição: " + te.ToString("0.####", Br) + "%" : "")}" +
               $"{(taxaExplicitaMensal is null && taxaDoContrato is not null && parcela is decimal valorParcela ? $" de {Fmt(valorParcela)} (taxa mensal estimada pela parcela: {taxaInformada.Value.ToString("0.##", Br)}%)" : "")}" +
               $"{(taxaDoContrato is null ? " · taxa mensal informada por você: " + taxaInformada.Value.ToString("0.####", CultureInfo.GetCultureInfo("pt-BR")) + "%" : "")}" +
               $"{(quitadoEmInfo ? " · QUITADO segundo a instituição: todas as parcelas entram pagas" : paid > 0 ? " · " + Plural.De(paid, "já paga", "já pagas") + " segundo a instituição" : "")}" +
               (numAdiantadas > 0 ? $" · {Plural.De(numAdiantadas, "parcela paga vence", "parcelas pagas vencem")} depois de {DataDoDominio.ParaTela(diaDoSaldo)} " +
                   "pelo cronograma: a baixa ficou nesse dia (paga adiantada, ou o início do contrato não bate), confira as datas" : "") +
               ". Confira em Investimentos › Financiamento (SAC/PRICE).";
    }

    /// <summary>Adota a pessoa no contrato ligado a este empréstimo — só se o contrato ainda estiver sem pessoa.
    /// Devolve se adotou.</summary>
    public bool AdotarPessoaDoContrato(JsonElement loan, long pessoaId)
    {
        var id = S(loan, "id");
        if (id is null || id.Length == 0) return false;
        var vinculo = _vinculos.Obter("of-loan:" + id);
        if (vinculo is null || vinculo.Value.tipo != "contrato") return false;
        // Só quando o contrato estiver SEM pessoa (NULL): nunca troca a que já está.
        return Dapper.SqlMapper.Execute(_conn,
            "UPDATE contrato_financiamento SET pessoa_id=@p WHERE id=@id AND pessoa_id IS NULL",
            new { p = pessoaId, id = vinculo.Value.alvoId }) > 0;
    }

    public static string RotuloDoContrato(JsonElement loan)
    {
        if (S(loan, "contractNumber") is { } c && c.Trim().Length > 0) return "contrato " + c.Trim();
        var netoId = S(loan, "id") ?? "";
        // With no contract number, the last six characters of the id tell contracts apart; shorter
        // ids are used whole, and a missing id gives "#".
        return "#" + (netoId.Length > 6 ? netoId[^6..] : netoId);
    }
}
