using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A apuração mensal de renda variável (RF-024) a partir das operações gravadas: as vendas do mês,
/// separadas em day trade (a parte que casa compra e venda do mesmo ativo, na mesma conta e no mesmo
/// dia) e operação comum (pelo preço médio da posição antes da venda), em baldes por modalidade — ações
/// (com a isenção dos R$ 20.000), BDR, ETF, fundo imobiliário e day trade — que o <see cref="RvMotor"/>
/// apura com o prejuízo e o IRRF que entram. O mês gravado é um retrato em JSON (<see cref="ComputadoJson"/>),
/// e o que ele deixa (prejuízos e IRRF a compensar) é o que entra no mês seguinte.
/// </summary>
public sealed class ApuracaoRvService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string Cols = "o.id AS Id, o.ativo_id AS AtivoId, o.conta_id AS ContaId, o.tipo AS Tipo, o.data AS Data, o.quantidade AS Quantidade, o.preco_unitario AS PrecoUnitario, o.custos AS Custos, o.origem_id AS OrigemId, o.criado_em AS CriadoEm, o.irrf AS Irrf, o.nao_day_trade AS NaoDayTrade";

    private readonly SqliteConnection _conn;
    private readonly ApuracaoRepository _apuracoes;
    private readonly RvMotor _motor = new();

    public ApuracaoRvService(SqliteConnection conn)
    {
        _conn = conn;
        _apuracoes = new ApuracaoRepository(conn);
    }

    /// <summary>O que entra no mês: os prejuízos (negativos) e o IRRF a compensar de cada modalidade, e de onde vieram.</summary>
    public sealed record SaldoQueEntra(decimal PrejuizoSwing, decimal PrejuizoFii, decimal PrejuizoDayTrade,
        decimal IrrfSwing, decimal IrrfFii, decimal IrrfDayTrade, string Origem, IReadOnlyList<string>? MesesDoPrejuizo);

    // ---------------- a apuração do mês ----------------

    /// <summary>As operações do mês do recorte (nulo = todas), em ordem de data e de Id.</summary>
    private List<Operacao> OperacoesDoMes(int ano, int mes, long? pessoaId, bool soSemDono = false) =>
        _conn.Query<Operacao>(
            $"SELECT {Cols} FROM operacao o LEFT JOIN conta c ON c.id = o.conta_id WHERE substr(o.data,1,7)=@m "
            + (soSemDono ? "AND c.pessoa_id IS NULL " : pessoaId is null ? "" : "AND c.pessoa_id = @pessoaId ")
            + "ORDER BY o.data, o.id", new { m = $"{ano:D4}-{mes:D2}", pessoaId }).AsList();

    /// <summary>Um balde em montagem: o volume das vendas, o resultado e o IRRF retido.</summary>
    private sealed class Soma { public decimal Volume, Resultado, Irrf; public bool Usado; }

    /// <summary>
    /// Apura o mês do recorte (nulo = todos os contribuintes) com o prejuízo acumulado e o IRRF a
    /// compensar que entram em cada modalidade (prejuízo em negativo).
    /// </summary>
    public ApuracaoMes ApurarMes(int ano, int mes, decimal prejuizoAcumulado = 0m, decimal prejuizoFii = 0m,
        decimal prejuizoDayTrade = 0m, long? pessoaId = null, decimal irrfSwing = 0m, decimal irrfFii = 0m,
        decimal irrfDayTrade = 0m) =>
        Apurar(ano, mes, pessoaId, OperacoesDoMes(ano, mes, pessoaId),
            new SaldoDigitado(prejuizoAcumulado, prejuizoFii, prejuizoDayTrade, irrfSwing, irrfFii, irrfDayTrade));

    private ApuracaoMes Apurar(int ano, int mes, long? pessoaId, List<Operacao> ops, SaldoDigitado entra)
    {
        var ativos = new AtivoRepository(_conn).Listar().ToDictionary(a => a.Id);
        var posicoes = new PosicaoService(_conn);
        var avisos = new List<string>();
        var somas = new Dictionary<string, Soma>();
        Soma Balde(string chave) => somas.TryGetValue(chave, out var s) ? s : somas[chave] = new Soma();
        decimal acoesComum = 0m, acoesDayTrade = 0m;
        int foraDaApuracao = 0;

        foreach (var doAtivo in ops.GroupBy(o => o.AtivoId))
        {
            var ativo = ativos.TryGetValue(doAtivo.Key, out var a) ? a : null;
            var classe = ativo?.Classe ?? "acao";
            var ticker = ativo?.Ticker ?? $"#{doAtivo.Key}";
            var lista = doAtivo.ToList();
            var fatias = DayTradeDoDia.NaPosicao(lista);

            // Day trade: a quantidade casada de cada conta e dia, pelos preços médios do dia.
            foreach (var (chave, casamento) in DayTradeDoDia.Casar(lista))
            {
                var doDia = lista.Where(o => !o.NaoDayTrade && o.ContaId == chave.Conta && o.Data == chave.Data).ToList();
                var compras = doDia.Where(o => o.Tipo == "compra").ToList();
                var vendas = doDia.Where(o => o.Tipo == "venda").ToList();
                var precoCompra = compras.Sum(o => o.Quantidade * o.PrecoUnitario) / casamento.Compras;
                var precoVenda = vendas.Sum(o => o.Quantidade * o.PrecoUnitario) / casamento.Vendas;
                var custos = compras.Sum(o => o.Custos) * (casamento.Casada / casamento.Compras)
                             + vendas.Sum(o => o.Custos) * (casamento.Casada / casamento.Vendas);
                var resultado = casamento.Casada * (precoVenda - precoCompra) - custos;
                var b = Balde(classe == "fii" ? "fii" : "day-trade");
                b.Usado = true;
                b.Volume += casamento.Casada * precoVenda;
                b.Resultado += resultado;
                b.Irrf += vendas.Sum(o => o.Irrf) * (casamento.Casada / casamento.Vendas);
                if (classe == "acao") acoesDayTrade += resultado;
            }

            // Operação comum: o que sobra das vendas depois do day trade, pelo preço médio antes da venda.
            foreach (var venda in lista.Where(o => o.Tipo == "venda"))
            {
                var (quantidade, _) = DayTradeDoDia.De(venda, fatias);
                if (quantidade <= 0) continue;
                decimal precoMedio;
                try { precoMedio = posicoes.Posicao(venda.AtivoId, venda.Data, pessoaId, (venda.Data, venda.Id)).PrecoMedio; }
                catch (PosicaoInsuficienteException)
                {
                    foraDaApuracao++;
                    avisos.Add($"⚠ A venda de {quantidade.ToString("0.########", Inv)} {ticker} em {DataDoDominio.ParaTela(venda.Data)} "
                        + "não tem posição comprada que a sustente: ficou fora da apuração — lance as compras que faltam.");
                    continue;
                }
                var parte = venda.Quantidade == 0 ? 0m : quantidade / venda.Quantidade;
                var valor = quantidade * venda.PrecoUnitario;
                var resultado = valor - venda.Custos * parte - quantidade * precoMedio;
                var b = Balde(classe switch { "fii" => "fii", "bdr" => "bdr", "etf" => "etf", _ => "swing" });
                b.Usado = true;
                b.Volume += valor;
                b.Resultado += resultado;
                b.Irrf += venda.Irrf * parte;
                if (classe == "acao") acoesComum += resultado;
            }
        }

        var baldes = new List<BaldeRv>();
        var prejuizoSwing = entra.Comum;
        // Os baldes de operação comum encadeiam o mesmo prejuízo: o que um deixa entra no seguinte.
        foreach (var (chave, rotulo, tipo) in new[] { ("swing", "swing", M02AtivoTipo.acao), ("bdr", "BDR", M02AtivoTipo.BDR), ("etf", "ETF", M02AtivoTipo.ETF_acoes) })
        {
            if (!somas.TryGetValue(chave, out var s) || !s.Usado) continue;
            var balde = Baldear(rotulo, M02Modalidade.swing, tipo, s, prejuizoSwing, 0m, $"rv-{ano}-{mes:D2}-{chave}");
            baldes.Add(balde);
            prejuizoSwing = balde.Resultado.PrejuizoAcumuladoFinal;
        }
        var prejuizoDt = entra.DayTrade;
        if (somas.TryGetValue("day-trade", out var dt) && dt.Usado)
        {
            var balde = Baldear("day-trade", M02Modalidade.day_trade, M02AtivoTipo.acao, dt, entra.DayTrade, 0m, $"rv-{ano}-{mes:D2}-dt");
            baldes.Add(balde);
            prejuizoDt = balde.Resultado.PrejuizoAcumuladoFinal;
        }
        var prejuizoFii = entra.Fii;
        if (somas.TryGetValue("fii", out var fii) && fii.Usado)
        {
            var balde = Baldear("fundo imobiliário", M02Modalidade.FII, M02AtivoTipo.acao, fii, entra.Fii, entra.IrrfFii, $"rv-{ano}-{mes:D2}-fii");
            baldes.Add(balde);
            prejuizoFii = balde.Resultado.PrejuizoAcumuladoFinal;
        }

        var mercados = acoesComum == 0m && acoesDayTrade == 0m ? new List<ResultadoPorMercado>()
            : [new ResultadoPorMercado(ResultadoPorMercado.AVistaAcoes, Math.Round(acoesComum, 2, MidpointRounding.AwayFromZero), Math.Round(acoesDayTrade, 2, MidpointRounding.AwayFromZero))];
        return new ApuracaoMes(ano, mes, baldes, avisos, prejuizoFii, prejuizoDt, pessoaId)
        {
            OperacoesNoMes = ops.Count,
            VendasForaDaApuracao = foraDaApuracao,
            PrejuizoEntrandoSwing = entra.Comum,
            PrejuizoEntrandoFii = entra.Fii,
            PrejuizoEntrandoDayTrade = entra.DayTrade,
            IrrfEntrandoSwing = entra.IrrfSwing,
            IrrfEntrandoFii = entra.IrrfFii,
            IrrfEntrandoDayTrade = entra.IrrfDayTrade,
            Mercados = mercados,
        };
    }

    private BaldeRv Baldear(string rotulo, M02Modalidade modalidade, M02AtivoTipo tipo, Soma s,
        decimal prejuizo, decimal irrfQueEntra, string caso)
    {
        var cenario = new CenarioRV(modalidade, Math.Round(s.Volume, 2, MidpointRounding.AwayFromZero),
            Math.Round(s.Resultado, 2, MidpointRounding.AwayFromZero),
            prejuizo != 0m ? M02PrejuizoAcumulado.mesma_modalidade : M02PrejuizoAcumulado.nao, prejuizo,
            false, tipo, caso, Math.Round(s.Irrf, 2, MidpointRounding.AwayFromZero), irrfQueEntra);
        return new BaldeRv(rotulo, cenario, _motor.Apurar(cenario));
    }

    // ---------------- por CPF ----------------

    /// <summary>Os donos das vendas do mês; nulo é a venda em conta sem dono.</summary>
    private IReadOnlyList<long?> DonosDasVendas(int ano, int mes) =>
        _conn.Query<long?>(
            "SELECT DISTINCT c.pessoa_id FROM operacao o LEFT JOIN conta c ON c.id = o.conta_id "
            + "WHERE o.tipo='venda' AND substr(o.data,1,7)=@m ORDER BY c.pessoa_id", new { m = $"{ano:D4}-{mes:D2}" }).ToList();

    /// <summary>O consolidado do mês é por CPF: as vendas são de mais de uma pessoa.</summary>
    public bool ConsolidadoEhPorCpf(int ano, int mes) => DonosDasVendas(ano, mes).Count(d => d.HasValue) > 1;

    /// <summary>Recusa o consolidado (sem pessoa) do mês em que venderam duas ou mais pessoas: cada uma tem a sua isenção, o seu prejuízo e o seu DARF.</summary>
    public string? RecusaDoConsolidado(int ano, int mes, long? pessoaId) =>
        pessoaId is null && ConsolidadoEhPorCpf(ano, mes)
            ? $"A apuração de renda variável é por CPF: em {mes:D2}/{ano} venderam {DonosDasVendas(ano, mes).Count(d => d.HasValue)} pessoas, "
              + "cada uma com o seu limite de R$ 20.000, o seu prejuízo e o seu DARF. Escolha a pessoa, apure e grave o mês dela."
            : null;

    /// <summary>O mês por CPF: cada pessoa com vendas, com o saldo que a cadeia dela traz; ao fim, as vendas sem dono.</summary>
    public IReadOnlyList<ApuracaoRvDoCpf> ApurarMesPorCpf(int ano, int mes)
    {
        var donos = DonosDasVendas(ano, mes);
        var semDono = donos.Contains(null) ? OperacoesDoMes(ano, mes, null, soSemDono: true) : new List<Operacao>();
        var blocos = new List<ApuracaoRvDoCpf>();
        foreach (var dono in donos.Where(d => d.HasValue))
        {
            var (nome, cpf) = _conn.QuerySingleOrDefault<(string? Nome, string? Cpf)>(
                "SELECT nome AS Nome, cpf AS Cpf FROM pessoa WHERE id=@dono", new { dono });
            blocos.Add(new ApuracaoRvDoCpf(dono, nome ?? $"#{dono}", ApuracaoCriptoService.CpfDaTela(cpf),
                Apurar(ano, mes, dono, OperacoesDoMes(ano, mes, dono), SaldoDaCadeia(ano, mes, dono)), semDono.Count));
        }
        blocos = blocos.OrderBy(b => b.Nome, StringComparer.CurrentCulture).ToList();
        if (semDono.Count > 0)
            blocos.Add(new ApuracaoRvDoCpf(null, "Sem dono informado", "sem CPF: diga de quem é a conta em Cadastros › Contas",
                Apurar(ano, mes, null, semDono, new SaldoDigitado(0, 0, 0, 0, 0, 0))));
        return blocos;
    }

    // ---------------- o retrato gravado ----------------

    private static decimal C(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>O retrato do mês, com as chaves que as outras telas leem (imposto, DARF, prejuízos, IRRF, mercados e o saldo digitado).</summary>
    public string ComputadoJson(ApuracaoMes m, string versao)
    {
        var json = new Dictionary<string, object?>
        {
            ["versao"] = versao,
            ["vendas"] = C(m.VendasDeAcoesEmOperacaoComum),
            ["resultado"] = C(m.ResultadoMes),
            ["base"] = C(m.Base),
            ["ganho_isento"] = C(m.GanhoIsento),
            ["imposto"] = C(m.Imposto),
            ["irrf"] = C(m.IrrfRetido),
            ["imposto_a_pagar"] = m.DarfDevido,
            ["prejuizo_entrando"] = C(m.PrejuizoAcumuladoEntrando),
            ["prejuizo_compensado"] = C(m.PrejuizoCompensado),
            ["prejuizo_final"] = C(m.PrejuizoAcumuladoFinal),
            ["prejuizo_fii_final"] = C(m.PrejuizoFiiFinal),
            ["prejuizo_dt_final"] = C(m.PrejuizoDayTradeFinal),
            ["irrf_dt_mes"] = C(m.IrrfRetidoDayTrade),
            ["irrf_lei11033_mes"] = C(m.IrrfRetidoComum),
            ["irrf_fii_mes"] = C(m.IrrfRetidoFii),
            ["irrf_a_compensar_swing"] = C(m.IrrfACompensarSwing),
            ["irrf_a_compensar_fii"] = C(m.IrrfACompensarFii),
            ["irrf_a_compensar_dt"] = C(m.IrrfACompensarDayTrade),
            ["irrf_dt_para_restituicao"] = C(m.IrrfDayTradeParaRestituicao),
            ["irrf_lei11033_para_ajuste"] = C(m.IrrfLei11033ParaAjuste),
            ["mercado"] = m.Mercados.ToDictionary(x => x.Linha, x => new Dictionary<string, decimal> { ["comum"] = x.Comum, ["day_trade"] = x.DayTrade }),
        };
        if (m.SaldoInformado is { } s)
            json["saldo_informado"] = new Dictionary<string, decimal>
            {
                ["comum"] = s.Comum, ["fii"] = s.Fii, ["day_trade"] = s.DayTrade,
                ["irrf_swing"] = s.IrrfSwing, ["irrf_fii"] = s.IrrfFii, ["irrf_dt"] = s.IrrfDayTrade,
            };
        return JsonSerializer.Serialize(json);
    }

    /// <summary>Grava o retrato do mês (um por competência e contribuinte).</summary>
    public Apuracao Gravar(ApuracaoMes m, string versao, long? declaracaoId) =>
        _apuracoes.Criar("rv", m.Ano, m.Mes, ComputadoJson(m, versao), declaracaoId, m.PessoaId);

    /// <summary>A gravada do mês do contribuinte (nulo = a sem pessoa), a mais recente.</summary>
    private Apuracao? GravadaDe(int ano, int mes, long? pessoaId) =>
        _apuracoes.DoAno(ano).Where(a => a.Motor == "rv" && a.CompetenciaMes == mes && a.PessoaId == pessoaId)
            .OrderByDescending(a => a.Id).FirstOrDefault();

    private static decimal? Ler(JsonElement raiz, string chave) =>
        raiz.TryGetProperty(chave, out var el) && el.ValueKind == JsonValueKind.Number ? el.GetDecimal() : null;

    /// <summary>Diz quando o cálculo de agora dá outro DARF que o do retrato gravado do mês.</summary>
    public string DiferencaDaGravada(ApuracaoMes atual)
    {
        if (GravadaDe(atual.Ano, atual.Mes, atual.PessoaId) is not { } g) return "";
        try
        {
            using var doc = JsonDocument.Parse(g.ComputadoJson);
            var gravado = Ler(doc.RootElement, "imposto_a_pagar");
            if (gravado is null || gravado == atual.DarfDevido) return "";
            var br = CultureInfo.GetCultureInfo("pt-BR");
            return $"A apuração GRAVADA de {atual.Mes:D2}/{atual.Ano} tem DARF de {gravado.Value.ToString("N2", br)}; o cálculo de agora dá "
                   + $"{atual.DarfDevido.ToString("N2", br)} — use «Recomputar gravada» para o retrato acompanhar.";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>O saldo que o usuário digitou ao gravar o mês, quando o retrato o guarda.</summary>
    public SaldoDigitado? SaldoInformadoGravado(int ano, int mes, long? pessoaId)
    {
        if (GravadaDe(ano, mes, pessoaId) is not { } g) return null;
        try
        {
            using var doc = JsonDocument.Parse(g.ComputadoJson);
            if (!doc.RootElement.TryGetProperty("saldo_informado", out var s) || s.ValueKind != JsonValueKind.Object) return null;
            return new SaldoDigitado(Ler(s, "comum") ?? 0, Ler(s, "fii") ?? 0, Ler(s, "day_trade") ?? 0,
                Ler(s, "irrf_swing") ?? 0, Ler(s, "irrf_fii") ?? 0, Ler(s, "irrf_dt") ?? 0);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// O que entra no mês pela cadeia: o que a última apuração gravada antes dele (do mesmo
    /// contribuinte) deixou — prejuízos e IRRF a compensar. Sem gravada anterior, nada entra.
    /// </summary>
    public SaldoQueEntra SaldoQueEntraEm(int ano, int mes, long? pessoaId)
    {
        var anterior = _conn.Query<(long Ano, long Mes, string Json)>(
                "SELECT competencia_ano, competencia_mes, computado_json FROM apuracao WHERE motor='rv' AND competencia_mes IS NOT NULL "
                + "AND COALESCE(pessoa_id,0)=COALESCE(@pessoaId,0) AND (competencia_ano*100+competencia_mes) < @chave "
                + "ORDER BY competencia_ano DESC, competencia_mes DESC, id DESC LIMIT 1",
                new { pessoaId, chave = ano * 100 + mes })
            .FirstOrDefault();
        if (anterior.Json is null) return new SaldoQueEntra(0, 0, 0, 0, 0, 0, "", null);
        try
        {
            using var doc = JsonDocument.Parse(anterior.Json);
            var r = doc.RootElement;
            // O IRRF de dezembro não passa para janeiro (vai à restituição ou ao ajuste anual).
            var viraOAno = anterior.Mes == 12;
            return new SaldoQueEntra(Ler(r, "prejuizo_final") ?? 0, Ler(r, "prejuizo_fii_final") ?? 0, Ler(r, "prejuizo_dt_final") ?? 0,
                viraOAno ? 0 : Ler(r, "irrf_a_compensar_swing") ?? 0, viraOAno ? 0 : Ler(r, "irrf_a_compensar_fii") ?? 0,
                viraOAno ? 0 : Ler(r, "irrf_a_compensar_dt") ?? 0,
                $"da apuração gravada de {anterior.Mes:D2}/{anterior.Ano}", null);
        }
        catch (JsonException) { return new SaldoQueEntra(0, 0, 0, 0, 0, 0, "", null); }
    }

    /// <summary>O saldo que a cadeia traz para o mês, na forma do saldo digitado.</summary>
    public SaldoDigitado SaldoDaCadeia(int ano, int mes, long? pessoaId)
    {
        var s = SaldoQueEntraEm(ano, mes, pessoaId);
        return new SaldoDigitado(C(s.PrejuizoSwing), C(s.PrejuizoFii), C(s.PrejuizoDayTrade), C(s.IrrfSwing), C(s.IrrfFii), C(s.IrrfDayTrade));
    }

    /// <summary>O saldo com que a apuração do mês foi feita (o que entrou), arredondado a centavos.</summary>
    public static SaldoDigitado SaldoQueEntrou(ApuracaoMes m) =>
        new(C(m.PrejuizoAcumuladoEntrando), C(m.PrejuizoEntrandoFii), C(m.PrejuizoEntrandoDayTrade),
            C(m.IrrfEntrandoSwing), C(m.IrrfEntrandoFii), C(m.IrrfEntrandoDayTrade));

    /// <summary>
    /// Refaz as competências gravadas dadas, em ordem, cada uma com o que a anterior da lista deixou;
    /// a primeira parte do que a cadeia gravada traz, e um saldo digitado ao gravar prevalece.
    /// </summary>
    public IReadOnlyList<ApuracaoMes> ApurarGravadasPelaCadeia(IReadOnlyList<(int Ano, int Mes)> competencias, long? pessoaId)
    {
        var saida = new List<ApuracaoMes>();
        ApuracaoMes? anterior = null;
        foreach (var (ano, mes) in competencias.Distinct().OrderBy(c => c.Ano).ThenBy(c => c.Mes))
        {
            var entra = SaldoInformadoGravado(ano, mes, pessoaId)
                ?? (anterior is { } a
                    ? new SaldoDigitado(a.PrejuizoAcumuladoFinal, a.PrejuizoFiiFinal, a.PrejuizoDayTradeFinal,
                        a.Mes == 12 ? 0 : a.IrrfACompensarSwing, a.Mes == 12 ? 0 : a.IrrfACompensarFii, a.Mes == 12 ? 0 : a.IrrfACompensarDayTrade)
                    : SaldoDaCadeia(ano, mes, pessoaId));
            var m = Apurar(ano, mes, pessoaId, OperacoesDoMes(ano, mes, pessoaId), entra)
                with { SaldoInformado = SaldoInformadoGravado(ano, mes, pessoaId) };
            saida.Add(m);
            anterior = m;
        }
        return saida;
    }
}
