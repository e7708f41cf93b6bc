using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Financiamento informado: o contrato e o cronograma que o cliente digita tal e qual estão
/// no contrato, e a baixa das parcelas pelo pagamento que aparece no extrato.
/// </summary>
public sealed class CronogramaDoContratoService
{
    /// <summary>Quantas parcelas, no máximo, de cada ponta do cronograma um pagamento pode cobrir.</summary>
    public const int PontaMaxima = 6;

    private readonly SqliteConnection _conn;
    public CronogramaDoContratoService(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// Amounts are stored as text with two decimals and a dot separator.
    /// </summary>
    private static string T(decimal v) => Math.Round(v, 2).ToString("0.00", Inv);

    /// <summary>
    /// Computed in double so that fractional periods work. The result carries double precision, not
    /// decimal precision.
    /// </summary>
    private static decimal Fator(decimal taxa, double periodos) =>
        (decimal)Math.Pow((double)(1m + taxa), periodos);

    /// <summary>
    /// Cria o contrato e o cronograma que o cliente digitou — cada parcela pelo valor
    /// informado (a última leva o balão) — com o «principal» de cada uma trazido à data do
    /// contrato pela taxa, para parcela = principal + juros. O vencimento de cada parcela
    /// cai no mesmo dia, mês a mês, a partir do primeiro vencimento. A garantia do próprio
    /// bem só vale quando há bem. Grava contrato + parcelas + previstos a pagar na conta
    /// pagadora. Falha se as datas não forem válidas, se a taxa não for legível, se o
    /// cronograma passar do ano 2100 ou se as parcelas e a taxa não fecharem com o
    /// valor financiado.
    /// </summary>
    public ContratoFinanciamento Criar(
        string descricao, decimal valorFinanciado, int parcelasTotal,
        string taxaMensalPercentTexto, string dataContratoIso, string primeiroVencimentoIso,
        decimal valorDaParcela, decimal? balao, long contaPagadoraId,
        long? bemId, long? pessoaId = null, bool garantiaDoProprioBem = false,
        string? tipoCredor = null)
    {
        if (!DataCalendario.EhValida(dataContratoIso))
            throw new ArgumentException($"A data do contrato «{dataContratoIso}» não é um dia do calendário: nada foi criado.");
        if (!DataCalendario.EhValida(primeiroVencimentoIso))
            throw new ArgumentException($"O primeiro vencimento «{primeiroVencimentoIso}» não é um dia do calendário: nada foi criado.");
        var taxa0 = DinheiroDigitado.LerTaxa(taxaMensalPercentTexto);
        if (!taxa0.EhOk) throw new ArgumentException("A taxa mensal não é legível (ex.: «1,80» = 1,80% a.m.): nada foi criado.");
        if (valorFinanciado <= 0 || valorDaParcela <= 0 || parcelasTotal <= 0)
            throw new ArgumentException("Informe o valor financiado, a parcela e o número de parcelas (maiores que zero): nada foi criado.");
        // A taxa como o cliente lê no contrato (% a.m.) → taxa mensal em decimal.
        var taxa = taxa0.Valor / 100m;
        var primeiro = DateTime.ParseExact(primeiroVencimentoIso, "yyyy-MM-dd", Inv);
        // The cap is checked on the last due date, before anything is written.
        if (primeiro.AddMonths(parcelasTotal - 1).Year > 2100)
            throw new ArgumentException("O cronograma passa do ano 2100: confira o primeiro vencimento e o prazo.");

        // Cada parcela pelo valor informado; o balão soma na última.
        var valores = Enumerable.Range(1, parcelasTotal)
            .Select(k => valorDaParcela + (k == parcelasTotal ? balao ?? 0m : 0m)).ToList();

        // O «principal» de cada parcela: o valor dela trazido à data do contrato pela taxa.
        // A distância até o primeiro vencimento conta em meses inteiros mais os dias que sobram
        // (mês de 30 dias); cada parcela seguinte fica um mês mais longe.
        var dataContrato = DateTime.ParseExact(dataContratoIso, "yyyy-MM-dd", Inv);
        var mesesAtePrimeiro = (primeiro.Year - dataContrato.Year) * 12 + primeiro.Month - dataContrato.Month;
        var periodosAtePrimeiro = mesesAtePrimeiro
            + (primeiro - dataContrato.AddMonths(mesesAtePrimeiro)).TotalDays / 30d;
        var principais = valores.Select((v, idx) => Math.Round(v / Fator(taxa, periodosAtePrimeiro + idx), 2)).ToList();

        // A soma dos principais tem de fechar com o valor financiado, com a folga do
        // arredondamento: até R$ 1 ou 0,1% do financiado, o que for maior.
        var soma = principais.Sum();
        var desencontro = valorFinanciado - soma;
        // The tolerance is 1 real or 0.1% of the amount financed, whichever is greater. For 50,000
        // financed it is 50.
        var limiteDesencontro = Math.Max(1m, valorFinanciado * 0.001m);
        if (Math.Abs(desencontro) > limiteDesencontro)
            throw new InvalidOperationException(
                $"As parcelas e a taxa não fecham com o valor financiado: trazidas à data do contrato pela taxa, elas valem {soma.ToString("N2", Br)}, e o financiado é {valorFinanciado.ToString("N2", Br)} (diferença de {desencontro.ToString("N2", Br)}). " +
                "Confira a taxa mensal, a parcela, o balão e o valor financiado do contrato: nada foi criado.");
        // O que sobra do arredondamento vai no principal da última parcela: os principais
        // somam exatamente o financiado.
        principais[principais.Count - 1] += desencontro;
        return Atomico.Executar(_conn, "contrato_informado", () =>
        {
            var f = new ContratoFinanciamentoRepository(_conn).Inserir(ContratoFinanciamento.Novo(
                descricao, "outro", valorFinanciado, parcelasTotal, dataContratoIso, bemId,
                taxaMensalPercentTexto, bemId.HasValue && garantiaDoProprioBem, pessoaId,
                tipoCredor: tipoCredor));
            var parcelas = new ParcelaRepository(_conn);
            var previstos = new PrevistoRepository(_conn);
            for (var k = 1; k <= parcelasTotal; k++)
            {
                // Each date is computed from the first due date, not from the previous one. A
                // first due date of Jan 31 gives Feb 28/29 and then Mar 31 again.
                var venc = primeiro.AddMonths(k - 1).ToString("yyyy-MM-dd", Inv);
                var p = parcelas.Inserir(Parcela.Nova(f.Id, k, venc, valores[k - 1]));
                // Parcela trazida à data do contrato (amortização + juros = parcela).
                _conn.Execute("UPDATE parcela SET amortizacao=@a, juros=@j WHERE id=@id",
                    new { a = T(principais[k - 1]), j = T(valores[k - 1] - principais[k - 1]), id = p.Id });
                // The payable forecast is negative, which matches the sign of the outflow that
                // will settle it.
                previstos.Inserir(Previsto.Novo(
                    tipo: "pagar", contaId: contaPagadoraId, data: venc, valor: -valores[k - 1],
                    descricao: $"{descricao} — parcela {k}/{parcelasTotal}" + (k == parcelasTotal && balao is > 0 ? " com o balão" : ""),
                    grupo: $"fin-{f.Id}", parcelaId: p.Id));
            }
            return f;
        });
    }

    /// <summary>
    /// O valor de uma parcela na data informada, descontado pela taxa mensal (mês de 30 dias)
    /// quando ela ainda não venceu; vencida, vale o valor cheio.
    /// </summary>
    public static decimal ValorNaData(decimal valor, string vencimentoIso, string dataIso, decimal taxaMensal)
    {
        var dias = (DateTime.ParseExact(vencimentoIso, "yyyy-MM-dd", Inv)
                    - DateTime.ParseExact(dataIso, "yyyy-MM-dd", Inv)).TotalDays;
        // On or after the due date the face value is returned, with no late charge added.
        if (dias <= 0d)
            return valor;
        // Days become fractional months of 30 days. At 1% a.m., 1000 due in 45 days is worth 1000
        // / 1.01^1.5 ≈ 985.19.
        return Math.Round(valor / Fator(taxaMensal, dias / 30d), 2);
    }

    /// <summary>
    /// Procura, entre as próximas e as últimas parcelas em aberto (até <see cref="PontaMaxima"/>
    /// de cada ponta), a combinação cujo valor na data do pagamento mais se aproxima do que
    /// foi pago. Devolve os números dessas parcelas, ou nulo se nenhuma chegar perto o
    /// bastante (R$ 1 ou 0,25% do pagamento) ou se a taxa do contrato não for legível.
    /// </summary>
    public IReadOnlyList<int>? ParcelasDoPagamento(long contratoId, string dataIso, decimal valorPago)
    {
        var contrato = new ContratoFinanciamentoRepository(_conn).Obter(contratoId)
            ?? throw new InvalidOperationException("O contrato não existe mais.");
        var lida = DinheiroDigitado.LerTaxa(contrato.Taxa ?? "");
        if (!lida.EhOk)
            return null;
        var taxa = lida.Valor / 100m;
        var abertas = Abertas(contratoId);
        (IReadOnlyList<Aberta> Parcelas, decimal Erro)? melhor = null;
        // Tries the first 0..6 and the last 0..6 open installments. The last ones are capped at
        // what remains, so the two ends never overlap. That makes at most 48 combinations.
        for (var proximas = 0; proximas <= Math.Min(PontaMaxima, abertas.Count); proximas++)
        {
            for (var ultimas = 0; ultimas <= Math.Min(PontaMaxima, abertas.Count - proximas); ultimas++)
            {
                if (proximas + ultimas == 0)
                    continue;
                var escolha = abertas.Take(proximas).Concat(abertas.Skip(abertas.Count - ultimas)).ToList();
                var erro = Math.Abs(escolha.Sum(p =>
                    ValorNaData(decimal.Parse(p.Valor, Inv), p.Vencimento, dataIso, taxa)) - valorPago);
                // The strict comparison keeps the first combination found on a tie, which is the
                // one with fewer next installments.
                if (melhor is null || erro < melhor.Value.Erro)
                    melhor = (escolha, erro);
            }
        }
        // The tolerance is 1 real or 0.25% of the payment, whichever is greater. For 2000 paid it
        // is 5.
        if (melhor is null || melhor.Value.Erro > Math.Max(1m, valorPago * 0.0025m))
            return null;
        return melhor.Value.Parcelas.Select(p => p.Numero).OrderBy(n => n).ToList();
    }

    private List<Aberta> Abertas(long contratoId) =>
        _conn.Query<Aberta>(
            "SELECT id AS Id, numero AS Numero, vencimento AS Vencimento, valor AS Valor, amortizacao AS Amortizacao, juros AS Juros FROM parcela WHERE contrato_id=@contratoId AND pago=0 AND numero >= 1 ORDER BY numero",
            new { contratoId }).ToList();

    /// <summary>
    /// Baixa as parcelas pagas por um lançamento do extrato: as escolhidas em
    /// <paramref name="numeros"/> ou, sem elas, as que <see cref="ParcelasDoPagamento"/> encontrar.
    /// O desconto (valor de face menos o pago) sai dos juros, repartido pelas parcelas na
    /// proporção dos juros de cada uma; a última fecha o valor pago.
    /// </summary>
    public BaixaPeloExtrato Baixar(long contratoId, long lancamentoId, IReadOnlyList<int>? numeros = null)
    {
        return Atomico.Executar(_conn, "baixa_pelo_extrato", () =>
        {
            var contrato = new ContratoFinanciamentoRepository(_conn).Obter(contratoId)
                ?? throw new InvalidOperationException("O contrato não existe mais.");
            if (!contrato.Ativa)
                throw new InvalidOperationException($"O contrato «{contrato.Descricao}» está encerrado: nada a baixar.");
            var lanc = _conn.QuerySingleOrDefault<(long Id, string Data, string Valor, long? TransferenciaId, long? ParcelaId, long? BemId)>(
                "SELECT id, data, valor, transferencia_id, parcela_id, bem_id FROM lancamento WHERE id=@lancamentoId",
                new { lancamentoId });
            // With no matching row the tuple comes back as its default, with Id 0.
            if (lanc.Id == 0)
                throw new InvalidOperationException("O lançamento não existe mais.");
            // Outflows are stored as negative amounts, so the amount paid is a positive value
            // here.
            var pago = -decimal.Parse(lanc.Valor, Inv);
            if (pago <= 0m)
                throw new InvalidOperationException("Só uma saída de dinheiro paga parcela: este lançamento é uma entrada.");
            if (lanc.TransferenciaId.HasValue)
                throw new InvalidOperationException("Este lançamento é parte de uma transferência entre contas suas: ele não paga parcela.");
            // Checked on both sides, the launch's own link and any installment pointing to it, so
            // the same payment is never settled twice.
            if (lanc.ParcelaId.HasValue
                || _conn.ExecuteScalar<long>("SELECT count(*) FROM parcela WHERE lancamento_id=@lancamentoId", new { lancamentoId }) > 0)
                throw new InvalidOperationException("Este pagamento já baixou parcelas: desfaça antes de baixar de novo.");
            // Only blocked when both the launch and the contract have an asset and the two differ.
            if (lanc.BemId is long bemDoLancamento && contrato.BemId is long bemDoContrato && bemDoLancamento != bemDoContrato)
                throw new InvalidOperationException("Este pagamento está ligado a outro bem: desfaça lá antes.");

            // Numbers passed in take precedence over the search. When the search finds nothing,
            // the operation stops before anything is written.
            var escolhidos = numeros
                ?? ParcelasDoPagamento(contratoId, lanc.Data, pago)
                ?? throw new InvalidOperationException(
                    $"Nenhuma combinação das próximas parcelas e das últimas vale {pago.ToString("N2", Br)} em {Tela(lanc.Data)} pela taxa do contrato: " +
                    "baixe parcela a parcela na lista do financiamento.");
            var abertas = Abertas(contratoId).Where(p => escolhidos.Contains(p.Numero)).ToList();
            // A number repeated, already paid or nonexistent makes the counts differ and stops the
            // operation.
            if (abertas.Count != escolhidos.Count)
                throw new InvalidOperationException("Uma das parcelas escolhidas já está paga ou não existe.");

            var financiamento = new FinanciamentoService(_conn);
            var partes = abertas.Select(p =>
            {
                var parcela = new ParcelaRepository(_conn).Obter(p.Id);
                var split = financiamento.Decompor(contrato, parcela);
                return (Aberta: p, Valor: parcela.Valor, Amortizacao: split.Amortizacao, Juros: split.Juros);
            }).ToList();
            var face = partes.Sum(x => x.Valor);
            var desconto = face - pago;
            var jurosTotal = partes.Sum(x => x.Juros);
            // A payment up to one cent above face value is accepted as rounding. Anything above
            // that is rejected.
            if (desconto < -0.01m)
                throw new InvalidOperationException(
                    $"O pagamento ({pago.ToString("N2", Br)}) passa do valor de face das parcelas ({face.ToString("N2", Br)}): multa e mora não se baixam por aqui.");
            // The discount may only eat into interest. Above that, interest paid would go
            // negative, because amortisation is never reduced.
            if (desconto > jurosTotal + 0.01m)
                throw new InvalidOperationException("O desconto passa dos juros das parcelas: confira as parcelas escolhidas.");

            var resta = pago;
            for (var q = 0; q < partes.Count; q++)
            {
                var (aberta, _, amortizacao, juros) = partes[q];
                // The last installment takes whatever is left of the amount paid after its
                // amortisation, so amortisation plus interest across all settled installments adds
                // up exactly to the payment, rounding residue included.
                var jurosPagos = q == partes.Count - 1
                    ? resta - amortizacao
                    : Math.Round(juros - (jurosTotal == 0m ? 0m : desconto * juros / jurosTotal), 2);
                resta -= amortizacao + jurosPagos;
                _conn.Execute("UPDATE parcela SET pago=1, lancamento_id=@lancamentoId, data_pagamento=@data WHERE id=@id",
                    new { lancamentoId, data = lanc.Data, id = aberta.Id });
                // Asset components are written only when the contract has an asset. Zero amounts
                // get no row.
                if (contrato.BemId is long bem)
                {
                    foreach (var (tipo, valor) in new[] { ("amortizacao", amortizacao), ("juros", jurosPagos) })
                    {
                        if (valor == 0m)
                            continue;
                        _conn.Execute(
                            "INSERT INTO bem_componente(bem_id, tipo, data, valor, contrato_id, origem_id, criado_em, lancamento_id) VALUES(@bem, @tipo, @data, @valor, @contratoId, NULL, @agora, @lancamentoId)",
                            new
                            {
                                bem, tipo, data = lanc.Data, valor = T(valor), contratoId,
                                agora = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", Inv), lancamentoId
                            });
                    }
                }
                // Only forecasts not yet settled are marked, so a forecast settled by another
                // launch keeps its link.
                _conn.Execute("UPDATE previsto SET baixado_lancamento_id=@lancamentoId WHERE parcela_id=@id AND baixado_lancamento_id IS NULL",
                    new { lancamentoId, id = aberta.Id });
            }
            // COALESCE keeps the launch's existing asset when the contract has none. The launch
            // points to the lowest-numbered installment settled.
            _conn.Execute("UPDATE lancamento SET bem_id=COALESCE(@bem, bem_id), parcela_id=@primeira WHERE id=@lancamentoId",
                new { bem = contrato.BemId, primeira = partes[0].Aberta.Id, lancamentoId });
            return new BaixaPeloExtrato(lancamentoId, partes.Select(x => x.Aberta.Numero).ToList(), pago, face, Math.Round(desconto, 2));
        });
    }

    /// <summary>
    /// Desfaz a baixa feita por um lançamento: reabre as parcelas, os previstos e apaga os
    /// componentes do bem. Devolve quantas parcelas foram reabertas.
    /// </summary>
    public int Desfazer(long lancamentoId)
    {
        return Atomico.Executar(_conn, "baixa_pelo_extrato_desfazer", () =>
        {
            var ids = _conn.Query<long>("SELECT id FROM parcela WHERE lancamento_id=@lancamentoId", new { lancamentoId }).ToList();
            // With no installment linked to this launch, nothing is changed and 0 is returned.
            if (ids.Count == 0)
                return 0;
            // Only components tied to a contract are removed, so other components of the same
            // launch stay.
            _conn.Execute("DELETE FROM bem_componente WHERE lancamento_id=@lancamentoId AND contrato_id IS NOT NULL", new { lancamentoId });
            _conn.Execute("UPDATE previsto SET baixado_lancamento_id=NULL WHERE baixado_lancamento_id=@lancamentoId AND parcela_id IS NOT NULL", new { lancamentoId });
            _conn.Execute("UPDATE parcela SET pago=0, lancamento_id=NULL, data_pagamento=NULL WHERE lancamento_id=@lancamentoId", new { lancamentoId });
            // The asset link is cleared even when it was there before the settlement.
            _conn.Execute("UPDATE lancamento SET parcela_id=NULL, bem_id=NULL WHERE id=@lancamentoId", new { lancamentoId });
            return ids.Count;
        });
    }

    /// <summary>
    /// Turns yyyy-MM-dd into dd/MM/yyyy for messages. Strings shorter than 10 are returned
    /// unchanged.
    /// </summary>
    private static string Tela(string iso) =>
        iso.Length < 10 ? iso : $"{iso.Substring(8, 2)}/{iso.Substring(5, 2)}/{iso.Substring(0, 4)}";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Br = new("pt-BR");

    private sealed class Aberta
    {
        public long Id { get; set; }
        public int Numero { get; set; }
        public string? Amortizacao { get; set; }
        public string? Juros { get; set; }
        public string Vencimento { get; set; } = "";
        public string Valor { get; set; } = "0";
    }
}
