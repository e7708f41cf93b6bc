using System.Globalization;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Apuração anual do exterior (arts. 686-690) a partir dos lançamentos que o BRABELIX
/// registrou em cada conta (<c>evento_exterior</c>). Contrato (M08 ficha de entrada §5), porém
/// estável o bastante para a tela chamar: devolve o que o motor <c>ExteriorMotor</c> apura.</summary>
/// <remarks>Cada ano é o total do ano (o motor é anual: art. 688); a camada só calcula, não grava.
/// Compensação de perda anterior entra como parâmetro do ano.</remarks>
public sealed class ApuracaoExteriorService
{
    private readonly SqliteConnection _conn;
    private readonly ExteriorMotor _motor = new();

    public ApuracaoExteriorService(SqliteConnection conn) => _conn = conn;

    /// <summary>Custo médio de uma aplicação com movimentos (aporte mais recuperação) em moeda
    /// de origem. A câmbio, o mesmo cálculo (o motor não se importa com a moeda, só o índice):
    /// a abertura traz a variação do custo de aquisição por moeda, no campo da linha (doc 00).</summary>
    public PosicaoExteriorPorCusto PosicaoPorCusto(long aplicacaoExteriorId)
        => ExteriorCustoMotor.Posicao(Movimentos(aplicacaoExteriorId));

    /// <summary>Movimentos de custo da aplicação (aporte e alienação), na ordem em que foram
    /// lançados, que é a ordem em que aplicam (considerando que o usuário registra com cuidado).</summary>
    private IReadOnlyList<MovimentoExterior> Movimentos(long aplicacaoExteriorId)
        => _conn.Query<(string Tipo, string Data, string Quantidade, string ValorBrl)>(
                "SELECT tipo, data, quantidade, valor_brl FROM evento_exterior " +
                "WHERE aplicacao_exterior_id = @id AND tipo IN ('aporte','alienacao') ORDER BY data, id",
                new { id = aplicacaoExteriorId })
            .Select(m => new MovimentoExterior(
                m.Tipo,
                m.Data,
                decimal.Parse(m.Quantidade, CultureInfo.InvariantCulture),
                decimal.Parse(m.ValorBrl, CultureInfo.InvariantCulture)))
            .ToList();

    public ApuracaoExteriorAno ApurarAno(int ano, decimal perdaAnterior, long? pessoaId = null)
    {
        // The declared totals take priority over the ledger: this check must come before
        // ItensDoAno, or the year would be computed twice from different sources.
        var resultados = ResultadosDeclarados(ano, pessoaId);
        if (resultados.Count > 0)
        {
            // A fazenda declarou o saldo/income de cada ativo (card Ano Anterior do assistente):
            // o ganho por variação do saldo e as cotas de prejuízo se montam com esses números,
            // e o rendimento corrente vem dos próprios lançamentos do ano.
            var itensD = resultados.Select(d => new AplicacaoExterior(
                d.rendimento, 1, $"{ano:D4}-12-31", d.imposto, false)).ToList();
            var cenD = new CenarioExterior(M05Estrutura.aplicacao_direta,
                M05CustodiaConta.remunerada, M05Evento.realizacao, M05PaisTratado.sem_tratado,
                M05ImpostoEstrangeiro.zero, 0m, $"exterior-{ano}-declaracao", itensD,
                PerdaAcumuladaAnterior: perdaAnterior);
            // When any declared result exists for the year, the ledger events are ignored entirely
            // for the tax: each declared row becomes one item with rate 1 and a year-end date, and
            // only the count of replaced events is reported so the screen can say what was set
            // aside. SemDono is zero on this path and no contradiction list is produced.
            return new ApuracaoExteriorAno(ano, perdaAnterior, _motor.Apurar(cenD), SemDono: 0,
                null, Declaradas: resultados.Count, EventosForaPelaDeclaracao: EventosDoAno(ano, pessoaId));
        }
        var (itens, ids, semDono) = ItensDoAno(ano, pessoaId);
        // A year with no items still returns a result that passes the incoming loss straight
        // through as the outgoing loss, so the chained series keeps carrying it across empty
        // years.
        if (itens.Count == 0)
            return new ApuracaoExteriorAno(ano, perdaAnterior,
                new ResultadoExterior(0m, 0m, 0m, 0m, 0m, perdaAnterior), semDono, null, 0, 0);
        var naoRemuneradas = new AplicacaoExteriorRepository(_conn).NaoRemuneradas();
        var custodia = CustodiaDosItens(ids, naoRemuneradas);
        var cenario = new CenarioExterior(M05Estrutura.aplicacao_direta, custodia,
            M05Evento.realizacao, M05PaisTratado.sem_tratado, M05ImpostoEstrangeiro.zero, 0m,
            $"exterior-{ano}", itens, PerdaAcumuladaAnterior: perdaAnterior);
        // Doc 04, M08 §5.3 (decidido): o ano que um rendimento entrava numa conta que a
        // fazenda tinha sinalizado como não remunerada vira AVISO, não movimento silencioso.
        return new ApuracaoExteriorAno(ano, perdaAnterior, _motor.Apurar(cenario),
            semDono, ContradicoesDoAno(ano, pessoaId, naoRemuneradas), 0, 0);
    }

    /// <summary>Resultados declarados do ano (rendimento ou perda e imposto pago), na ordem em
    /// que foram cadastrados. Banco antigo sem a tabela devolve lista vazia.</summary>
    public IReadOnlyList<(decimal rendimento, decimal imposto)> ResultadosDeclarados(int ano, long? pessoaId = null)
    {
        // An older database without the declared-results table raises SqliteException, which is
        // read as having nothing declared.
        try
        {
            return _conn.Query<(string Rendimento, string Imposto)>(
                    "SELECT rendimento_ou_perda, imposto_pago FROM exterior_resultado_declarado " +
                    "WHERE ano=@ano AND (@pid IS NULL OR pessoa_id=@pid) ORDER BY id",
                    new { ano, pid = pessoaId })
                .Select(x => (decimal.Parse(x.Rendimento, NumberStyles.Number, CultureInfo.InvariantCulture),
                              decimal.Parse(x.Imposto, NumberStyles.Number, CultureInfo.InvariantCulture)))
                .ToList();
        }
        catch (SqliteException) { return Array.Empty<(decimal, decimal)>(); }
    }

    /// <summary>Rendimento e imposto por aplicação aberta no ano: mesmos itens que o ano vale,
    /// na ordem em que o motor os recebe. Chamada pela tela depois de apurar o ano.</summary>
    public IReadOnlyList<(long Aplicacao, DeducaoExterior Detalhe)> DeducoesDoAno(
        int ano, long? pessoaId = null)
    {
        // A year with declared results is computed from them alone (ApurarAno): no account of the
        // ledger is an item there, so none gets a deduction. Otherwise this is the same ItensDoAno
        // call as ApurarAno, so the deductions line up one to one with the items the engine received.
        if (ResultadosDeclarados(ano, pessoaId).Count > 0)
            return Array.Empty<(long, DeducaoExterior)>();
        var (itens, ids, _) = ItensDoAno(ano, pessoaId);
        if (itens.Count == 0)
            return Array.Empty<(long, DeducaoExterior)>();
        // A perda entrando do ano sai da série encadeada (ApurarAte), sem duplicar o calculo.
        var perdaDoAno = ApurarAte(ano, pessoaId).LastOrDefault(a => a.Ano == ano)?.PerdaEntrando ?? 0m;
        // B.55: a perda do ano gerada é rateada uma vez sobre o ano (o ganho do ano por
        // índice); UMA trava para as aplicações etapa por etapa.
        var deducoes = ExteriorMotor.DeducaoPorAplicacao(itens, perdaDoAno);
        // Pairs by position: deducoes[i] belongs to ids[i].
        return ids.Select((id, i) => (id, deducoes[i])).ToList();
    }

    /// <summary>Itens do ano (doc 00 e ficha M08 §5.2): um por aplicação que tem rendimento no
    /// ano no ledger, com o rendimento (só eventos <c>rendimento</c>, igual ao motor) como
    /// <c>RendimentoMoedaOrigem</c> e os impostos pagos no ano como dedução. O fato
    /// gerador é a data mais recente do ano do rendimento.</summary>
    private (List<AplicacaoExterior> Itens, List<long> Ids, int SemDono) ItensDoAno(
        int ano, long? pessoaId)
    {
        string de = $"{ano:D4}-01-01";
        string ate = $"{ano:D4}-12-31";
        long? pid = pessoaId;
        // Exterior sem titular (pessoa_id nulo) entra no ano, mas é evento sem dono: todo
        // titular soma esse imposto de novo e ninguém paga a DARF. Contagem para a mensagem
        // da tela apontar o problema em vez de mostrar a somatória como se fosse autoritativa.
        int semDono = pessoaId is null ? 0 : _conn.ExecuteScalar<int>(
            "SELECT count(DISTINCT a.id) FROM aplicacao_exterior a " +
            "JOIN evento_exterior e ON e.aplicacao_exterior_id = a.id " +
            "WHERE a.pessoa_id IS NULL AND e.tipo IN ('rendimento','alienacao') AND e.data >= @de AND e.data <= @ate",
            new { de, ate });
        // SUM over CAST AS REAL turns the text amounts into floating point, which is why the
        // totals are parsed with NumberStyles.Float and rounded to two places away from zero.
        // Accounts with only tax or sale events fail the HAVING clause and are handled by the sale
        // loop below.
        var linhas = _conn.Query<(long Id, string FatoGerador, string Rendimento, string Imposto)>(
            "SELECT a.id, MAX(e.data), " +
            "       COALESCE(SUM(CASE WHEN e.tipo = 'rendimento' THEN CAST(e.valor_brl AS REAL) END), 0), " +
            "       COALESCE(SUM(CASE WHEN e.tipo = 'imposto_pago' AND COALESCE(e.imposto_reembolsavel,0) = 0 " +
            "                    THEN CAST(e.valor_brl AS REAL) END), 0) " +
            "FROM aplicacao_exterior a JOIN evento_exterior e ON e.aplicacao_exterior_id = a.id " +
            "WHERE e.data >= @de AND e.data <= @ate AND (@pid IS NULL OR a.pessoa_id = @pid) " +
            "GROUP BY a.id HAVING COUNT(CASE WHEN e.tipo = 'rendimento' THEN 1 END) > 0 ORDER BY a.id",
            new { de, ate, pid })
            .ToList();
        var ids = linhas.Select(l => l.Id).ToList();
        var itens = linhas.Select(l => new AplicacaoExterior(
            Math.Round(decimal.Parse(l.Rendimento, NumberStyles.Float, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero),
            1, l.FatoGerador,
            Math.Round(decimal.Parse(l.Imposto, NumberStyles.Float, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero),
            false)).ToList();
        // A alienação do ano soma ao ganho da aplicação, pelo custo médio das cotas; sem
        // rendimento no ano, a aplicação entra como item próprio com o ganho e o imposto do ano.
        foreach (long appId in _conn.Query<long>(
            "SELECT DISTINCT e.aplicacao_exterior_id FROM evento_exterior e " +
            "JOIN aplicacao_exterior a ON a.id = e.aplicacao_exterior_id " +
            "WHERE e.tipo = 'alienacao' AND e.data >= @de AND e.data <= @ate AND (@pid IS NULL OR a.pessoa_id = @pid) ORDER BY 1",
            new { de, ate, pid }).AsList())
        {
            // The position is recomputed over the whole history of the account so the average cost
            // includes earlier years, and only the sales dated inside the year are kept
            // afterwards.
            var vendas = PosicaoPorCusto(appId).Alienacoes
                .Where(v => string.CompareOrdinal(v.Data, de) >= 0 && string.CompareOrdinal(v.Data, ate) <= 0)
                .ToList();
            if (vendas.Count == 0) continue;
            decimal ganho = vendas.Sum(v => v.GanhoBrl);
            string fatoRemessa = vendas.Max(v => v.Data);
            // The index into linhas matches itens only for the accounts that came from the first
            // query, since any added items are appended after them.
            int idx = linhas.FindIndex(l => l.Id == appId);
            if (idx >= 0)
            {
                var it = itens[idx];
                // The taxable date becomes the later of the income date and the last sale,
                // compared as ordinal strings, which works only because dates are ISO yyyy-MM-dd.
                itens[idx] = it with { RendimentoMoedaOrigem = it.RendimentoMoedaOrigem + ganho,
                                       DataFatoGerador = string.CompareOrdinal(fatoRemessa, it.DataFatoGerador) > 0 ? fatoRemessa : it.DataFatoGerador };
            }
            else
            {
                // This account had no income in the year, so its foreign tax was never summed
                // above and must be read separately; the sale gain is taken unrounded here.
                string impostoAp = _conn.ExecuteScalar<string>(
                    "SELECT COALESCE(SUM(CAST(valor_brl AS REAL)), 0) FROM evento_exterior WHERE aplicacao_exterior_id = @id " +
                    "AND tipo = 'imposto_pago' AND COALESCE(imposto_reembolsavel,0) = 0 AND data >= @de AND data <= @ate", new { id = appId, de, ate });
                itens.Add(new AplicacaoExterior(ganho, 1, fatoRemessa,
                    Math.Round(decimal.Parse(impostoAp ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero),
                    false));
                // ids stays parallel to itens, which DeducoesDoAno relies on when it pairs each id
                // with the deduction at the same position.
                ids.Add(appId);
            }
        }
        return (itens, ids, semDono);
    }

    /// <summary>Série de anos (evento 4 da 3ª retificação: o ano carrega a perda do ano anterior,
    /// então a chamada tem que ser encadeada e de-para). O de-para sai dos eventos do banco:
    /// do primeiro ano com rendimento ou alienação até <paramref name="ateAno"/> (anos vazios
    /// entram na série como ano sem item, e a perda do ano anterior segue). O encadeamento sai
    /// do próprio serviço: a perda que sai de um ano é a que entra no seguinte.</summary>
    public IReadOnlyList<ApuracaoExteriorAno> ApurarAte(int ateAno, long? pessoaId = null)
    {
        string? deAno = _conn.ExecuteScalar<string?>(
            "SELECT MIN(substr(e.data,1,4)) FROM evento_exterior e " +
            "JOIN aplicacao_exterior a ON a.id = e.aplicacao_exterior_id " +
            "WHERE e.tipo IN ('rendimento','alienacao') AND (@pid IS NULL OR a.pessoa_id = @pid)", new { pid = pessoaId });
        // A primeira declaração cadastrada também entra no de-para: a fazenda pode ter
        // declarado o primeiro ano antes de ter o rendimento no ledger (caso real), e sem
        // isso a compensação de prejuízo do ano vinha vazia (zero), cobrando imposto cheio.
        int? primeiroResultado = null;
        try
        {
            primeiroResultado = _conn.ExecuteScalar<int?>(
                "SELECT MIN(ano) FROM exterior_resultado_declarado WHERE (@pid IS NULL OR pessoa_id = @pid)",
                new { pid = pessoaId });
        }
        catch (SqliteException) { /* banco antigo sem a tabela: o falta-dado da tela cobre */ }
        // Years come from substr of the stored date, so dates must be ISO text with the four-digit
        // year first; int.Parse throws on anything else.
        var anos = new[] { deAno is null ? (int?)null : int.Parse(deAno), primeiroResultado }
            .Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // The start is the earlier of the first ledger year and the first declared year, capped at
        // ateAno; with no data at all the series is the single year ateAno.
        int deAnoSerie = anos.Count == 0 ? ateAno : Math.Min(anos.Min(), ateAno);
        return ApurarSerie(deAnoSerie, ateAno, pessoaId);
    }

    /// <summary>Série anual de <paramref name="deAno"/> a <paramref name="ateAno"/>,
    /// encadeando a perda ano a ano.</summary>
    public IReadOnlyList<ApuracaoExteriorAno> ApurarSerie(int deAno, int ateAno, long? pessoaId = null)
    {
        var serie = new List<ApuracaoExteriorAno>();
        decimal perda = 0m;
        // The order matters: each year's outgoing loss is the next year's incoming loss, so the
        // years must run ascending and the first year always starts at zero loss. Example: a loss
        // of 500 leaving 2022 enters 2023 as perdaAnterior = 500.
        for (int ano = deAno; ano <= ateAno; ano++)
        {
            var apurado = ApurarAno(ano, perda, pessoaId);
            serie.Add(apurado);
            perda = apurado.PerdaSaindo;
        }
        return serie;
    }

    /// <summary>Apuração do ano para várias pessoas: cada uma com a sua série encadeada, e o
    /// total do declarante somando os anos de todas.</summary>
    public (ApuracaoExteriorAno Total, IReadOnlyList<(long Pessoa, ApuracaoExteriorAno Apuracao)> PorPessoa) DoDeclarante(
        int ano, IReadOnlyCollection<long> pessoas)
    {
        // Duplicate person ids are dropped so a person is not added to the total twice. Each
        // person gets a separate chained series, so one person's loss never offsets another's
        // gain.
        var porPessoa = pessoas.Distinct().Select(p =>
        {
            var serie = ApurarAte(ano, p);
            // ApurarAte always returns at least the year ateAno, so the last element is the
            // requested year.
            return (p, serie[serie.Count - 1]);
        }).ToList();
        var anos = porPessoa.Select(x => x.Item2).ToList();
        var total = new ApuracaoExteriorAno(ano, anos.Sum(a => a.PerdaEntrando),
            new ResultadoExterior(
                anos.Sum(a => a.Resultado.GanhoBrl),
                anos.Sum(a => a.Resultado.Credito),
                anos.Sum(a => a.Resultado.Imposto),
                anos.Sum(a => a.Resultado.CamadaPrincipal),
                anos.Sum(a => a.Resultado.CamadaLucro),
                anos.Sum(a => a.Resultado.PerdaACompensar)),
            anos.Count == 0 ? 0 : anos.Max(a => a.SemDono),
            anos.SelectMany(a => a.NaoRemuneradasComRendimento ?? Array.Empty<string>())
                .Distinct(StringComparer.Ordinal).ToList(),
            anos.Sum(a => a.Declaradas),
            anos.Sum(a => a.EventosForaPelaDeclaracao));
        return (total, porPessoa);
    }

    /// <summary>Contas NÃO remuneradas (marcadas no cadastro de <c>aplicacao_exterior</c>) que
    /// têm rendimento lançado no ano: com o cadastro, a conta é não remunerada e não rende;
    /// o doc 04, M08 §5.3 decidiu o aviso em vez de zerar calado.</summary>
    public IReadOnlyList<string> ContradicoesDoAno(int ano, long? pessoaId,
        IReadOnlyDictionary<long, string>? naoRemuneradas = null)
    {
        // No serviço em lote o mapa entra montado UMA vez pelo chamador e passado a cada ano
        // (D.77): chamar NaoRemuneradas() por ano da série era uma ida e volta ao banco por ano.
        naoRemuneradas ??= new AplicacaoExteriorRepository(_conn).NaoRemuneradas();
        // With no accounts marked as non-interest-bearing there can be no contradiction, so the
        // query is skipped.
        if (naoRemuneradas.Count == 0) return Array.Empty<string>();
        string de = $"{ano:D4}-01-01", ate = $"{ano:D4}-12-31";
        var nomes = _conn.Query<long>(
                "SELECT DISTINCT e.aplicacao_exterior_id FROM evento_exterior e JOIN aplicacao_exterior a " +
                "ON a.id = e.aplicacao_exterior_id WHERE e.tipo = 'rendimento' AND e.data >= @de AND e.data <= @ate " +
                "AND (@pid IS NULL OR a.pessoa_id = @pid)",
                new { de, ate, pid = pessoaId })
            .Where(naoRemuneradas.ContainsKey).Select(id => naoRemuneradas[id]).OrderBy(n => n, StringComparer.CurrentCulture)
            .ToList();
        return nomes;
    }

    /// <summary>Texto do aviso de contradição (uma conta ou várias), guardado aqui igual ao
    /// motor: um lugar, os dois caminhos do serviço usam.</summary>
    public static string AvisoDeContradicao(IReadOnlyList<string> contas, string quando)
        => $"{(contas.Count == 1 ? $"A conta «{contas[0]}» está marcada" : $"As contas {string.Join(", ", contas.Select(c => $"«{c}»"))} estão marcadas")}" +
           $" como NÃO remunerada{(contas.Count == 1 ? " e tem" : "s e têm")} rendimento {quando}. Conta não remunerada não rende: só a variação cambial do saldo fica fora do IRPF "
           + "(Lei 14.754/2023, art. 2º, § 3º). O BRABELIX não zerou o rendimento: ele segue na conta, como se a conta fosse remunerada. Corrija a marca em " +
           "IRPF › Bens e renda no exterior › Suas aplicações («A conta rende juros (remunerada)»), ou confira o rendimento lançado.";

    /// <summary>Eventos do ano fora da declaração (info da ficha §3): contagem dos eventos de
    /// rendimento e alienação do ano que a declaração substituiu.</summary>
    private int EventosDoAno(int ano, long? pessoaId) => _conn.ExecuteScalar<int>(
        "SELECT count(*) FROM evento_exterior e JOIN aplicacao_exterior a ON a.id = e.aplicacao_exterior_id " +
        "WHERE e.tipo IN ('rendimento','alienacao') AND substr(e.data,1,4)=@a AND (@pid IS NULL OR a.pessoa_id = @pid)",
        new { a = ano.ToString("D4"), pid = pessoaId });

    /// <summary>
    /// Mixed custody is chosen only when the year has no items while marked accounts exist; in
    /// ApurarAno this branch is not reached with an empty list, so that path always gets Brasil.
    /// </summary>
    private static M05CustodiaConta CustodiaDosItens(IReadOnlyList<long> idsDosItens, IReadOnlyDictionary<long, string> naoRemuneradas)
        => idsDosItens.Count == 0 && naoRemuneradas.Count > 0
            ? M05CustodiaConta.nao_remunerada
            : M05CustodiaConta.remunerada;

    /// <summary>DARF de 14754 paga no ano apurado das pessoas escolhidas (vazio ou com nulo:
    /// todas), somando principal, multa e juros. O ano do pagamento sai da data do pagamento
    /// (ou da competência). Banco sem a tabela devolve zero.</summary>
    public static decimal DarfDoExteriorPagoNoAno(SqliteConnection conn, int ano, IReadOnlyCollection<long?> pessoas)
    {
        try
        {
            var ai = ano.ToString(CultureInfo.InvariantCulture);
            var linhas = conn.Query<(long? Pessoa, string Principal, string Multa, string Juros)>(
                "SELECT pessoa_id, CAST(valor_pago AS TEXT), CAST(multa_paga AS TEXT), CAST(juros_pagos AS TEXT) FROM darf " +
                "WHERE tributo=@t AND status IN ('pago','pago_parcial') AND valor_pago IS NOT NULL " +
                "AND substr(COALESCE(data_pagamento, competencia),1,4)=@a",
                new { t = "exterior_14754", a = ai }, buffered: true);
            // An empty list or a null entry means every person, including payments with no person
            // set.
            bool todas = pessoas.Count == 0 || pessoas.Contains(null);
            return linhas.Where(x => todas || pessoas.Contains(x.Pessoa))
                         .Sum(x => nux(x.Principal) + nux(x.Multa) + nux(x.Juros));
        }
        catch (SqliteException) { return 0m; }
    }

    /// <summary>
    /// Unparseable or null text counts as zero, so a missing fine or interest amount does not drop
    /// the whole payment.
    /// </summary>
    internal static decimal nux(string? s) => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
}
