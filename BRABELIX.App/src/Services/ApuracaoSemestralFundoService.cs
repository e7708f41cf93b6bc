using System.Globalization;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O razão (ledger) de uma aplicação pelos valores lançados: cada aporte é um lote (o valor aplicado
/// na data de aplicação é o primeiro), os rendimentos e o come-cotas se repartem entre os lotes pela
/// proporção do saldo de cada um, e o resgate consome os lotes do mais antigo para o mais novo (FIFO).
/// Dele saem o saldo numa data, a parcela de um resgate (principal, rendimento e crédito de come-cotas),
/// o IR do resgate de fundo e o come-cotas do semestre.
/// </summary>
public sealed class ApuracaoSemestralFundoService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private const string PrefixoDoDesenquadramento = "fundo.desenquadramento.";

    private readonly SqliteConnection _conn;
    private readonly AplicacaoFinanceiraRepository _aplicacoes;
    private readonly CotaDoFundoService _cotas;
    private readonly ComeCotasMotor _motor = new();

    public ApuracaoSemestralFundoService(SqliteConnection conn)
    {
        _conn = conn;
        _aplicacoes = new AplicacaoFinanceiraRepository(conn);
        _cotas = new CotaDoFundoService(conn);
    }

    /// <summary>A ordem dos eventos do mesmo dia: aporte, rendimento, come-cotas, IR retido e resgate.</summary>
    public static int OrdemNoMesmoDia(string tipo) => tipo switch
    {
        "aporte" => 0,
        "rendimento" => 1,
        "come_cotas" => 2,
        "ir_retido" => 3,
        "resgate" => 4,
        _ => 5,
    };

    /// <summary>A data em que o fundo deixou de ser fundo de ações, quando registrada.</summary>
    public static string? DataDoDesenquadramento(SqliteConnection conn, long aplicacaoId)
    {
        try
        {
            var valor = new PreferenciaRepository(conn).Obter(PrefixoDoDesenquadramento + aplicacaoId.ToString(Inv));
            return valor is { Length: >= 10 } ? valor[..10] : null;
        }
        catch (SqliteException) { return null; }
    }

    private sealed class Lote
    {
        public string Data = "";
        public decimal Principal, Rendimento, Credito;
        public decimal Saldo => Principal + Rendimento;
    }

    private sealed record Evento(long Id, string Tipo, string Data, decimal Valor);

    private IReadOnlyList<Evento> EventosAte(long aplicacaoId, string ateIso) =>
        _conn.Query<(long Id, string Tipo, string Data, string Valor)>(
                "SELECT id, tipo, data, valor FROM evento_aplicacao WHERE aplicacao_id=@id AND data<=@ate",
                new { id = aplicacaoId, ate = ateIso })
            .Select(e => new Evento(e.Id, e.Tipo, e.Data, decimal.Parse(e.Valor, NumberStyles.Number, Inv)))
            .OrderBy(e => e.Data, StringComparer.Ordinal).ThenBy(e => OrdemNoMesmoDia(e.Tipo)).ThenBy(e => e.Id)
            .ToList();

    /// <summary>Os lotes da aplicação até a data, sem o resgate de <paramref name="ignorar"/>.</summary>
    private List<Lote> Lotes(long aplicacaoId, string ateIso, long? ignorar)
    {
        var aplicacao = _aplicacoes.Obter(aplicacaoId)
            ?? throw new ArgumentException("aplicação inexistente", nameof(aplicacaoId));
        var lotes = new List<Lote>();
        if (string.CompareOrdinal(aplicacao.DataAplicacao, ateIso) <= 0 && aplicacao.ValorAplicado > 0)
            lotes.Add(new Lote { Data = aplicacao.DataAplicacao, Principal = aplicacao.ValorAplicado });
        foreach (var e in EventosAte(aplicacaoId, ateIso))
        {
            if (e.Id == ignorar) continue;
            var saldo = lotes.Sum(l => l.Saldo);
            switch (e.Tipo)
            {
                case "aporte":
                    lotes.Add(new Lote { Data = e.Data, Principal = e.Valor });
                    break;
                case "rendimento" when saldo > 0:
                    foreach (var l in lotes) l.Rendimento += e.Valor * (l.Saldo / saldo);
                    break;
                case "come_cotas" when saldo > 0:
                    // O come-cotas sai do rendimento de cada lote e vira crédito para o resgate.
                    foreach (var l in lotes)
                    {
                        var fatia = e.Valor * (l.Saldo / saldo);
                        l.Rendimento -= fatia;
                        l.Credito += fatia;
                    }
                    break;
                case "resgate":
                    if (e.Valor > saldo + 0.01m)
                        throw new ArgumentException(
                            $"o resgate de {e.Valor.ToString("N2", Br)} em {e.Data} é maior que o saldo lançado ({saldo.ToString("N2", Br)})", nameof(aplicacaoId));
                    Consumir(lotes, e.Valor);
                    break;
            }
        }
        return lotes;
    }

    /// <summary>Tira o valor dos lotes mais antigos; devolve as fatias de principal e o crédito consumidos.</summary>
    private static (List<FatiaDoLedger> Fatias, decimal Principal, decimal Credito) Consumir(List<Lote> lotes, decimal valor)
    {
        var fatias = new List<FatiaDoLedger>();
        decimal principal = 0, credito = 0;
        foreach (var l in lotes)
        {
            if (valor <= 0) break;
            if (l.Saldo <= 0) continue;
            var tira = Math.Min(l.Saldo, valor);
            var fracao = tira / l.Saldo;
            var dePrincipal = l.Principal * fracao;
            principal += dePrincipal;
            credito += l.Credito * fracao;
            if (dePrincipal > 0) fatias.Add(new FatiaDoLedger(l.Data, Math.Round(dePrincipal, 2, MidpointRounding.AwayFromZero)));
            l.Principal -= dePrincipal;
            l.Rendimento -= l.Rendimento * fracao;
            l.Credito -= l.Credito * fracao;
            valor -= tira;
        }
        lotes.RemoveAll(l => l.Saldo <= 0.000001m);
        return (fatias, principal, credito);
    }

    /// <summary>O saldo lançado na data: o aplicado, os aportes e os rendimentos, menos o come-cotas e os resgates.</summary>
    public decimal SaldoNaData(long aplicacaoId, string dataIso) =>
        Math.Round(Lotes(aplicacaoId, dataIso, null).Sum(l => l.Saldo), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A parcela que um resgate de <paramref name="valor"/> na data leva dos lotes (FIFO). Com
    /// <paramref name="incluirRendimentoPendenteHipotetico"/>, o que passa do saldo lançado é tratado
    /// como rendimento ainda não lançado (<see cref="ParcelaDoResgate.Excesso"/>) e o resgate, como
    /// total; sem ele, o resgate maior que o saldo é recusado.
    /// </summary>
    /// <exception cref="ArgumentException">O histórico não fecha, ou o resgate passa do saldo.</exception>
    public ParcelaDoResgate ParcelaFifoDoResgate(long aplicacaoId, decimal valor, string dataIso,
        long? resgateIdAIgnorar = null, bool incluirRendimentoPendenteHipotetico = false)
    {
        var lotes = Lotes(aplicacaoId, dataIso, resgateIdAIgnorar);
        var saldo = Math.Round(lotes.Sum(l => l.Saldo), 2, MidpointRounding.AwayFromZero);
        decimal excesso = 0;
        if (valor > saldo)
        {
            if (!incluirRendimentoPendenteHipotetico)
                throw new ArgumentException(
                    $"Resgate de {valor.ToString("N2", Br)} maior que o saldo da aplicação na data ({saldo.ToString("N2", Br)}).", nameof(valor));
            excesso = valor - saldo;
        }
        var (fatias, principal, credito) = Consumir(lotes, valor - excesso);
        var aporte = Math.Round(principal, 2, MidpointRounding.AwayFromZero);
        return new ParcelaDoResgate(
            Credito: Math.Round(credito, 2, MidpointRounding.AwayFromZero),
            FracaoDeCotas: saldo > 0 ? Math.Min(1m, valor / saldo) : 0m,
            SaldoAntes: saldo,
            EhTotal: valor >= saldo,
            Rendimento: valor - aporte,
            AporteProporcional: aporte,
            Fatias: fatias,
            Excesso: excesso);
    }

    /// <summary>
    /// O IR do resgate de um fundo: o rendimento da parcela pela tabela dos dias desde o aporte mais
    /// antigo consumido, menos o come-cotas já pago; o fundo de ações paga 15% sobre o ganho, sem
    /// come-cotas. Nulo para a aplicação que não é fundo.
    /// </summary>
    public ResultadoDoResgate? ApurarResgate(long aplicacaoId, decimal valor, string dataIso)
    {
        var aplicacao = _aplicacoes.Obter(aplicacaoId);
        if (aplicacao is null || aplicacao.Classe != "fundo") return null;
        var parcela = ParcelaFifoDoResgate(aplicacaoId, valor, dataIso);
        var desde = parcela.Fatias is { Count: > 0 } f ? f[0].DataAporte : aplicacao.DataAplicacao;
        var dias = (int)(DateTime.ParseExact(dataIso[..10], "yyyy-MM-dd", Inv) - DateTime.ParseExact(desde[..10], "yyyy-MM-dd", Inv)).TotalDays;
        var ganho = Math.Max(0m, parcela.Rendimento);
        var cenario = new CenarioComeCotas(
            aplicacao.PrazoFiscal == "curto" ? M04ClassePrazo.CP : M04ClassePrazo.LP,
            M04TipoFundo.aberto,
            parcela.EhTotal ? M04Evento.resgate_total : M04Evento.resgate_parcial,
            parcela.Rendimento <= 0, M04EdicaoAporte.nenhuma, $"resgate-{aplicacaoId}-{dataIso}",
            RendimentoSemestre: ganho, DiasPermanencia: dias, ComeCotasPagoAcumulado: parcela.Credito);
        if (_aplicacoes.EhFundoDeAcoes(aplicacaoId))
        {
            var imposto = Math.Round((ganho + parcela.Credito) * 0.15m, 2, MidpointRounding.AwayFromZero);
            return new ResultadoDoResgate(cenario, new ResultadoComeCotas(0m, ganho + parcela.Credito, 0m, imposto), dias, 0m)
            { FundoDeAcoes = true, JaTributadoNoCusto = 0m };
        }
        return new ResultadoDoResgate(cenario, _motor.Apurar(cenario), dias, parcela.Credito);
    }

    /// <summary>O ganho lançado de um fundo até a data: o saldo menos o principal que resta.</summary>
    private decimal GanhoAte(long aplicacaoId, string dataIso) =>
        Math.Round(Lotes(aplicacaoId, dataIso, null).Sum(l => l.Rendimento), 2, MidpointRounding.AwayFromZero);

    /// <summary>O desenquadramento do fundo de ações registrado: a data, o prazo fiscal dali em diante e o IR retido.</summary>
    public sealed record Desenquadramento(string Data, string PrazoDepois, decimal Ganho, decimal Imposto);

    /// <summary>
    /// Registra que o fundo deixou de ser fundo de ações na data: o ganho até ali paga 15%, lançado
    /// como come-cotas nessa data (Lei 14.754/2023, art. 21, § 4º); dali em diante vale o regime
    /// geral, com o prazo fiscal informado.
    /// </summary>
    public Desenquadramento RegistrarDesenquadramento(long aplicacaoId, string dataIso, string prazoDepois, string agoraIso)
    {
        var prazo = prazoDepois.Trim().ToLowerInvariant();
        if (prazo is not ("curto" or "longo"))
            throw new ArgumentException($"Prazo fiscal «{prazoDepois}» desconhecido: informe curto ou longo.", nameof(prazoDepois));
        var ganho = Math.Max(0m, GanhoAte(aplicacaoId, dataIso));
        var imposto = Math.Round(ganho * 0.15m, 2, MidpointRounding.AwayFromZero);
        BRABELIX.Data.Infra.Atomico.Executar(_conn, "fundo_desenquadramento", () =>
        {
            if (imposto > 0)
                new EventoAplicacaoRepository(_conn).Inserir(EventoAplicacao.Novo(aplicacaoId, "come_cotas", dataIso, imposto, null));
            _aplicacoes.DefinirFundoDeAcoes(aplicacaoId, false);
            _conn.Execute("UPDATE aplicacao_financeira SET prazo_fiscal=@prazo WHERE id=@id", new { prazo, id = aplicacaoId });
            new PreferenciaRepository(_conn).Definir(PrefixoDoDesenquadramento + aplicacaoId.ToString(Inv), dataIso);
        });
        return new Desenquadramento(dataIso, prazo, ganho, imposto);
    }

    /// <summary>
    /// O come-cotas do semestre (fato em 31/05 ou 30/11): para cada fundo ativo que não é de ações,
    /// o rendimento lançado desde o fato anterior ou, sem rendimento lançado, o que a cota da CVM do
    /// fundo ligado ao catálogo dá, pela alíquota do prazo. O fundo sem prazo fiscal que rendeu, o
    /// fundo ligado sem cota e o come-cotas lançado (o do informe) que não bate voltam à parte.
    /// </summary>
    public ApuracaoSemestral ApurarSemestre(int ano, int semestre)
    {
        var molde = new ApuracaoSemestral(ano, semestre, Array.Empty<ComeCotasDoFundo>());
        var fundos = new List<ComeCotasDoFundo>();
        var deAcoes = new List<string>();
        var semPrazo = new List<string>();
        var semCota = new List<string>();
        var confrontos = new List<ConfrontoDoInforme>();
        foreach (var a in _aplicacoes.PorClasse("fundo", soAtivas: false)
                     .Where(a => string.CompareOrdinal(a.DataAplicacao, molde.DataDoFato) <= 0))
        {
            if (_aplicacoes.EhFundoDeAcoes(a.Id)) { deAcoes.Add(a.Nome); continue; }
            var doSemestre = EventosAte(a.Id, molde.DataDoFato)
                .Where(e => string.CompareOrdinal(e.Data, molde.DataDoFatoAnterior) > 0).ToList();
            var lancados = doSemestre.Where(e => e.Tipo == "rendimento").ToList();
            var rendimento = Math.Round(lancados.Sum(e => e.Valor), 2, MidpointRounding.AwayFromZero);
            var origem = "pelos rendimentos lançados";
            if (lancados.Count == 0 && !string.IsNullOrWhiteSpace(a.Cnpj))
            {
                // Sem rendimento lançado, o fundo ligado ao catálogo rende pela cota da CVM.
                var (pelaCota, falta) = _cotas.RendimentoPorCota(a.Id, new ChaveDeFundo(a.Cnpj, a.Subclasse ?? ""),
                    molde.DataDoFatoAnterior, molde.DataDoFato);
                if (pelaCota is null) { semCota.Add($"«{a.Nome}»: {falta}"); continue; }
                rendimento = pelaCota.Rendimento;
                origem = pelaCota.Origem;
            }
            if (rendimento <= 0 && SaldoNaData(a.Id, molde.DataDoFato) <= 0) continue;
            if (a.PrazoFiscal is not ("curto" or "longo"))
            {
                if (rendimento > 0) semPrazo.Add(a.Nome);
                continue;
            }
            var cenario = new CenarioComeCotas(a.PrazoFiscal == "curto" ? M04ClassePrazo.CP : M04ClassePrazo.LP,
                M04TipoFundo.aberto, M04Evento.come_cotas_mai_nov, false, M04EdicaoAporte.nenhuma,
                $"come-cotas-{a.Id}-{molde.DataDoFato}", RendimentoSemestre: Math.Max(0m, rendimento));
            var resultado = _motor.Apurar(cenario);
            fundos.Add(new ComeCotasDoFundo(a.Id, a.Nome, a.PrazoFiscal, rendimento, cenario, resultado, origem));
            // O come-cotas que a instituição reteve, lançado à mão do informe, confrontado com a conta.
            var retidos = doSemestre.Where(e => e.Tipo == "come_cotas").ToList();
            var retido = retidos.Sum(e => e.Valor);
            if (retidos.Count > 0 && Math.Abs(retido - resultado.Imposto) >= 0.01m)
                confrontos.Add(new ConfrontoDoInforme(a.Id, a.Nome, retido, resultado.Imposto));
        }
        return molde with
        {
            Fundos = fundos, FundosDeAcoes = deAcoes, SemPrazoComRendimento = semPrazo,
            SemCota = semCota, Confrontos = confrontos,
        };
    }

    /// <summary>
    /// Lança o come-cotas apurado de cada fundo na data do fato. O que já estava gravado nessa data
    /// fica como está: com outro valor, volta em <see cref="ResultadoDoRegistro.Divergentes"/>.
    /// </summary>
    public ResultadoDoRegistro RegistrarSemestreDetalhado(ApuracaoSemestral semestre)
    {
        var gravados = 0;
        var divergentes = new List<DivergenciaDeComeCotas>();
        var eventos = new EventoAplicacaoRepository(_conn);
        BRABELIX.Data.Infra.Atomico.Executar(_conn, "come_cotas_semestre", () =>
        {
            foreach (var f in semestre.Fundos.Where(f => f.Imposto > 0))
            {
                var ja = _conn.Query<string>(
                    "SELECT valor FROM evento_aplicacao WHERE aplicacao_id=@id AND tipo='come_cotas' AND data=@data",
                    new { id = f.AplicacaoId, data = semestre.DataDoFato }).ToList();
                if (ja.Count > 0)
                {
                    var gravado = decimal.TryParse(ja[0], NumberStyles.Number, Inv, out var v) ? v : (decimal?)null;
                    if (gravado != f.Imposto)
                        divergentes.Add(new DivergenciaDeComeCotas(f.AplicacaoId, f.Nome, gravado, f.Imposto, semestre.DataDoFato));
                    continue;
                }
                eventos.Inserir(EventoAplicacao.Novo(f.AplicacaoId, "come_cotas", semestre.DataDoFato, f.Imposto, null));
                gravados++;
            }
        });
        return new ResultadoDoRegistro(gravados, divergentes);
    }
}
