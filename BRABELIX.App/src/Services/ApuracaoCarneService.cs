using System.Globalization;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Apuração mensal do carnê-leão.
///
/// RENDIMENTO: os lançamentos positivos do mês nas categorias de tratamento «carne_leao»
/// (fora as de não consumo), da pessoa escolhida, do consolidado ou só das contas sem dono.
///
/// ABATIMENTOS: os lançamentos negativos das categorias de tratamento «reduz_base_aluguel»
/// ligados a um bem que, no mesmo mês, teve rendimento de carnê-leão. Eles saem da receita
/// bruta antes de o CarneMotor apurar.
///
/// DEDUÇÕES PESSOAIS: dependentes, pensão e INSS informados para o mês, somados em
/// <see cref="TotalPessoais"/>.
/// </summary>
public sealed class ApuracaoCarneService
{
    public const string Tratamento = "carne_leao";
    public const string TratamentoReducao = "reduz_base_aluguel";

    private const string DaPessoa =
        "(@sd = 1 AND l.conta_id IN (SELECT id FROM conta WHERE pessoa_id IS NULL) OR @sd = 0 AND " +
        "(@pid IS NULL OR l.conta_id IN (SELECT id FROM conta WHERE pessoa_id = @pid)))";

    private readonly CarneMotor _motor = new();

    /// <summary>Rendimento positivo do mês lançado direto numa categoria-pai (sem tratamento)
    /// cujas filhas são de carnê-leão: quantidade, total e até três nomes dessas categorias.</summary>
    public (int, decimal, string) RendaEmNoDeClasse(int ano, int mes)
    {
        // Prefix "YYYY-MM" compared with the first seven characters of the stored date, e.g. 2024
        // and 3 give "2024-03".
        var prefixo = $"{ano:D4}-{mes:D2}";
        // Only categories with no treatment of their own that have at least one carnê-leão child,
        // so income booked on the parent is caught even though it is left out of the tax
        // computation.
        var linhas = _conn.Query<(string Nome, string Valor)>(
            "SELECT c.nome, l.valor FROM lancamento_por_parte l JOIN categoria c ON c.id = l.categoria_id " +
            "WHERE substr(l.data,1,7) = @prefixo AND CAST(l.valor AS REAL) > 0 " +
            "  AND c.tratamento IS NULL " +
            "  AND EXISTS (SELECT 1 FROM categoria f WHERE f.pai_id = c.id AND f.tratamento = @t)",
            new { prefixo, t = Tratamento }).ToList();
        // Values are stored as invariant-culture text; a value that fails to parse throws here.
        // The name list keeps at most three distinct names joined by " · ".
        return (linhas.Count,
            linhas.Sum(x => decimal.Parse(x.Valor, CultureInfo.InvariantCulture)),
            string.Join(" · ", linhas.Select(x => x.Nome).Distinct().Take(3)));
    }

    public ApuracaoCarne ApurarMes(int ano, int mes)
        => ApurarMes(ano, mes, null);

    public ApuracaoCarne ApurarMes(int ano, int mes, long? pessoaId)
        => ApurarMes(ano, mes, pessoaId, default(DeducoesPessoaisDoMes));

    /// <summary>Com as deduções pessoais informadas para o mês.</summary>
    public ApuracaoCarne ApurarMes(int ano, int mes, long? pessoaId, DeducoesPessoaisDoMes pessoais)
        => ApurarMes(ano, mes, pessoaId, pessoais, soSemDono: false);

    /// <summary>O carnê é POR CPF: uma apuração para cada dono de conta que recebeu no mês,
    /// em ordem de nome, e uma linha à parte para o que caiu em conta sem dono.</summary>
    public IReadOnlyList<ApuracaoCarneDoCpf> ApurarMesPorCpf(int ano, int mes)
    {
        var donos = DonosNoMes(ano, mes);
        var linhas = new List<ApuracaoCarneDoCpf>();
        // Null owners are skipped here and handled once after sorting, so the ownerless line
        // always comes last.
        foreach (var donoId in donos.Where(d => d.HasValue))
        {
            var dono = _conn.QuerySingleOrDefault<(string? Nome, string? Cpf)>(
                "SELECT nome AS Nome, cpf AS Cpf FROM pessoa WHERE id=@dono", new { dono = donoId });
            // Per-person runs force SemDono to zero because the ownerless income gets its own line
            // below.
            linhas.Add(new ApuracaoCarneDoCpf(donoId, dono.Nome ?? $"#{donoId}", ApuracaoCriptoService.CpfDaTela(dono.Cpf),
                ApurarMes(ano, mes, donoId) with { SemDono = 0 }));
        }
        linhas = linhas.OrderBy(l => l.Nome, StringComparer.CurrentCulture).ToList();
        if (donos.Contains(null))
            linhas.Add(new ApuracaoCarneDoCpf(null, "Conta sem dono",
                "sem CPF: dê dono à conta em Cadastros › Contas",
                ApurarMes(ano, mes, null, null, soSemDono: true)));
        return linhas;
    }

    /// <summary>
    /// Owners come back sorted and distinct, with null standing for ownerless accounts. Only
    /// positive values count, so a month with only refunds lists no owners.
    /// </summary>
    public IReadOnlyList<long?> DonosNoMes(int ano, int mes)
        => _conn.Query<long?>(
            "SELECT DISTINCT c.pessoa_id FROM lancamento_por_parte l JOIN categoria k ON k.id = l.categoria_id " +
            "JOIN conta c ON c.id = l.conta_id WHERE k.tratamento = @t AND k.nao_consumo = 0 " +
            "AND l.data LIKE @p AND CAST(l.valor AS REAL) > 0 AND " + DataCalendario.SqlLente("l.data") +
            " ORDER BY c.pessoa_id",
            new { t = Tratamento, p = $"{ano:D4}-{mes:D2}%" }).ToList();

    public bool ConsolidadoEhPorCpf(int ano, int mes) => DonosNoMes(ano, mes).Any(d => d.HasValue);

    /// <summary>Recusa o consolidado quando há no mês contas com dono: aí cada pessoa tem a
    /// sua apuração.</summary>
    public string? RecusaDoConsolidado(int ano, int mes, long? pessoaId)
        => !pessoaId.HasValue && ConsolidadoEhPorCpf(ano, mes)
            ? $"O carnê-leão é por CPF: em {mes:D2}/{ano} cada pessoa que recebeu tem a sua tabela, o seu desconto e o seu DARF. "
              + "Escolha a pessoa no campo Contribuinte, apure e grave o mês dela."
            : null;

    /// <summary>
    /// A null pessoaId with soSemDono false gives the consolidated view across all accounts.
    /// </summary>
    private ApuracaoCarne ApurarMes(int ano, int mes, long? pessoaId, DeducoesPessoaisDoMes? pessoais, bool soSemDono)
    {
        var prefixo = $"{ano:D4}-{mes:D2}";

        // Zero and negative values pass this query and are dropped in the loop below, so itens
        // counts only positive receipts.
        var recebiveis = _conn.Query<string>(
            "SELECT l.valor FROM lancamento_por_parte l JOIN categoria k ON k.id = l.categoria_id " +
            "WHERE k.tratamento = @t AND k.nao_consumo = 0 AND l.data LIKE @p AND " + DataCalendario.SqlLente("l.data") + " " +
            $"AND {DaPessoa}",
            new { t = Tratamento, p = prefixo + "%", pid = pessoaId, sd = soSemDono ? 1 : 0 });
        decimal rendimentos = 0;
        int itens = 0;
        foreach (var v in recebiveis)
        {
            var d = decimal.Parse(v, CultureInfo.InvariantCulture);
            // Zero and negative values are not income and are not counted as items.
            if (d <= 0) continue;
            rendimentos += d;
            itens++;
        }

        // Pagamentos (valores negativos) das categorias de redução ligados a um bem que rendeu
        // carnê-leão no mesmo mês.
        var abativeis = _conn.Query<(string Bem, string Categoria, string Valor)>(
@"SELECT b.descricao, k.nome, l.valor FROM lancamento_por_parte l JOIN categoria k ON k.id = l.categoria_id
                  JOIN bem b ON b.id = l.bem_id WHERE k.tratamento = @tr AND l.data LIKE @p
 AND " + DataCalendario.SqlLente("l.data") + $" AND {DaPessoa} " +
@"AND l.bem_id IN (SELECT l2.bem_id FROM lancamento_por_parte l2
                  JOIN categoria k2 ON k2.id = l2.categoria_id
                  WHERE k2.tratamento = @t AND k2.nao_consumo = 0 AND l2.data LIKE @p
                  AND " + DataCalendario.SqlLente("l2.data") + @"
                  AND l2.bem_id IS NOT NULL AND CAST(l2.valor AS REAL) > 0) ORDER BY l.data, l.id",
            new { tr = TratamentoReducao, t = Tratamento, p = prefixo + "%", pid = pessoaId,
                sd = soSemDono ? 1 : 0 });
        var abat = new List<AbatimentoCarne>();
        decimal abatimentos = 0;
        foreach (var (bem, categoria, valorPago) in abativeis)
        {
            var v = decimal.Parse(valorPago, CultureInfo.InvariantCulture);
            // Only payments (negative values) reduce the base; positive entries in a reduction
            // category are ignored, and the amount is stored as positive.
            if (v >= 0) continue;
            abat.Add(new AbatimentoCarne(bem, categoria, -v));
            abatimentos += -v;
        }

        // The base is clamped at zero, so reductions larger than income give a zero base instead
        // of a negative one.
        var cenario = new CenarioCarne(
            M08Fonte.aluguel,
            M08NumImoveis.multiplos,
            abatimentos > 0,
            M08PaisTratado.nao_aplicavel,
            Math.Max(0m, rendimentos - abatimentos),
            TotalPessoais(ano, mes, pessoais),
            $"carne-{prefixo}",
            new Competencia(ano, mes));
        var resultado = _motor.Apurar(cenario);

        // Só na apuração de uma pessoa: quantos rendimentos do mês caíram em conta sem dono.
        int semDono = !pessoaId.HasValue ? 0 : _conn.ExecuteScalar<int>(
            "SELECT count(*) FROM lancamento_por_parte l JOIN categoria k ON k.id = l.categoria_id " +
            "WHERE k.tratamento = @t AND k.nao_consumo = 0 AND l.data LIKE @p " +
            "AND CAST(l.valor AS REAL) > 0 AND " + DataCalendario.SqlLente("l.data") +
            " AND l.conta_id IN (SELECT id FROM conta WHERE pessoa_id IS NULL)",
            new { t = Tratamento, p = prefixo + "%" });

        var compe = new Competencia(ano, mes);
        // A competence month with no per-dependent value gives zero.
        var capPrev = DeducaoPorDependenteMensal.Valor(compe).GetValueOrDefault();
        return new ApuracaoCarne(ano, mes, rendimentos, itens, cenario, resultado, abat, semDono,
            cenario.Deducoes, DescontoSimplificadoMensal.Valor(compe), capPrev, pessoais);
    }

    /// <summary>Total das deduções pessoais do mês: dependentes vezes a dedução mensal por
    /// dependente, mais pensão e INSS (valores negativos contam zero), arredondado a 2 casas.</summary>
    public static decimal TotalPessoais(int ano, int mes, DeducoesPessoaisDoMes? p)
        => p is null || p.Vazias ? 0
            : Math.Round(Math.Max(0, p.Dependentes) * DeducaoPorDependenteMensal.Valor(
                  new Competencia(ano, mes)).GetValueOrDefault()
              + Math.Max(0m, p.Pensao) + Math.Max(0m, p.Inss), 2, MidpointRounding.AwayFromZero);

    private readonly SqliteConnection _conn;
    public ApuracaoCarneService(SqliteConnection conn) => _conn = conn;
}
