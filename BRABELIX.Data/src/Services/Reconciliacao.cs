using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Services;

/// <summary>
/// A conferência do mês: o saldo que o app soma para a conta até a data, o saldo informado
/// pelo usuário (o do banco), os lançamentos ainda não conciliados e os de data inválida,
/// que ficam fora da soma.
/// </summary>
public sealed record Conferencia(
    long ContaId,
    string Ate,                          // a data da conferência
    decimal SaldoDoApp,                  // A soma dos lançamentos da conta até a data
    decimal? SaldoInformado,             // O saldo que o usuário informou do banco
    IReadOnlyList<LinhaQueExplica> Abertas, // Os não conciliados: entram (+) e saem (-)
    int Conciliados,
    int TotalNoPeriodo,
    IReadOnlyList<LinhaQueExplica>? DataImpossivel = null)   // Data inválida: fica fora da soma
{
    /// <summary>
    /// Never null: when no invalid-date list is given this is an empty array, so callers can read
    /// Count directly.
    /// </summary>
    public IReadOnlyList<LinhaQueExplica> Tortas => DataImpossivel ?? (IReadOnlyList<LinhaQueExplica>)Array.Empty<LinhaQueExplica>();
    public bool TemDataImpossivel => Tortas.Count > 0;

    /// <summary>Quanto falta (positivo) ou sobra (negativo) para o app bater com o saldo informado.</summary>
    public decimal? Diferenca => SaldoInformado is null ? null : Math.Round(SaldoInformado.Value - SaldoDoApp, 2, MidpointRounding.AwayFromZero);

    /// <summary>A soma das abertas que ENTRAM no mês (valor &gt; 0) — quanto delas é crédito.</summary>
    public decimal AbertasQueEntram => Math.Round(Abertas.Where(l => l.Valor > 0m).Sum(l => l.Valor), 2, MidpointRounding.AwayFromZero);

    /// <summary>A soma das abertas que SAEM no mês (valor &lt; 0), em valor absoluto.</summary>
    public decimal AbertasQueSaem => Math.Round(-Abertas.Where(l => l.Valor < 0m).Sum(l => l.Valor), 2, MidpointRounding.AwayFromZero);

    /// <summary>Indica se pode existir compensação entre créditos e débitos não conciliados.</summary>
    public bool PodeHaverCompensacao => AbertasQueEntram > 0m && AbertasQueSaem > 0m;

    /// <summary>
    /// Counts only open rows with a valid date; invalid-date rows are in Tortas instead.
    /// </summary>
    public int NaoConciliados => Abertas.Count;
}

/// <summary>
/// A conferência do mês e a (des)marcação em LOTE dos conciliados.
/// </summary>
public sealed class ReconciliacaoService
{
    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;

    public ReconciliacaoService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor();
    }

    /// <summary>"Bater a conta": todo lançamento da conta até a data — conciliado ou não — soma o
    /// saldo do app. Quando a data é hoje, entram também os lançamentos da folga da instituição.
    /// Os de data inválida ficam fora da soma e vão para <see cref="Conferencia.Tortas"/>.
    /// </summary>
    public Conferencia Conferir(long contaId, string ateIso, decimal? saldoInformado = null, string? hojeIso = null)
    {
        return _timing.Run("Reconciliacao.Conferir", () =>
        {
        // A data precisa existir no calendário antes de qualquer soma.
        if (!DataCalendario.EhValida(ateIso))
            throw new ArgumentException(string.IsNullOrWhiteSpace(ateIso)
                ? "Informe a data da conferência (dd/mm/aaaa)."
                : $"A data da conferência é dd/mm/aaaa — «{ateIso}» não existe no calendário. Confira o dia e o mês.", nameof(ateIso));
        // Uma passada só: a data inválida não entra na soma e vai para a lista à parte.
        decimal soma = 0m;
        var abertas = new List<LinhaQueExplica>();
        var impossiveis = new List<LinhaQueExplica>();   // datas inválidas
        int conciliados = 0, total = 0;
        // When the date is today, the query also brings the institution's slack rows by id, even
        // if dated after the date. On any other day the list is an empty JSON array and only the
        // date filter applies.
        foreach (var (Id, Data, Valor, Descricao, Conciliado, Categoria) in _conn.Query<(long, string, decimal, string, long, string?)>(
            @"SELECT l.id AS Id, l.data AS Data, l.valor AS Valor, l.descricao AS Descricao,
                     l.conciliado AS Conciliado, c.nome AS Categoria
                FROM lancamento l LEFT JOIN categoria c ON c.id = l.categoria_id
               WHERE l.conta_id = @contaId AND (l.data <= @ateIso OR l.id IN (SELECT value FROM json_each(@folga)))",
            new { contaId, ateIso, folga = ateIso == hojeIso ? RealizadoDaInstituicao.IdsEmJson(_conn, ateIso) : "[]" }))
        {
            // Invalid-date rows leave before the counting, so they add to neither the sum nor
            // TotalNoPeriodo, even when already reconciled.
            if (!DataCalendario.EhValida(Data)) { impossiveis.Add(new(Id, Data, Valor, Descricao, Categoria)); continue; }  // data inválida: fora da soma
            // The sum is taken before the reconciled check, so reconciled and open entries both
            // count toward the app balance.
            total++; soma += Valor;
            if (Conciliado != 0) { conciliados++; continue; }
            abertas.Add(new(Id, Data, Valor, Descricao, Categoria));
        }
        // As abertas mais recentes primeiro.
        abertas.Sort((a, b) => string.CompareOrdinal(b.Data, a.Data));
        // AwayFromZero rounds halves outward, so 10.005 becomes 10.01 and -10.005 becomes -10.01.
        return new Conferencia(contaId, ateIso,
            Math.Round(soma, 2, MidpointRounding.AwayFromZero),
            saldoInformado is null ? null : Math.Round(saldoInformado.Value, 2, MidpointRounding.AwayFromZero),
            abertas, conciliados, total, impossiveis);
        });
    }

    /// <summary>O saldo conciliado da conta até a data; quando a data é hoje, mais os conciliados da
    /// folga da instituição. Somam-se ainda os não conciliados que o usuário marcou como vistos
    /// (só os de data válida).</summary>
    public decimal SaldoConferido(long contaId, string ateIso, IReadOnlyCollection<long> vistos, string? hojeIso = null)
    {
        // A null hojeIso never equals the date, so the slack stays empty.
        var folga = ateIso == hojeIso
            ? RealizadoDaInstituicao.Linhas(_conn, ateIso).Where(l => l.ContaId == contaId).Select(l => l.IdLancamento).ToList()
            : new List<long>();
        var soma = new Repositories.LancamentoRepository(_conn).SaldoConciliado(contaId, ateIso);
        if (folga.Count > 0)   // a folga só existe quando a data é hoje
            soma += _conn.Query<decimal>(
                "SELECT valor FROM lancamento WHERE conciliado = 1 AND id IN (SELECT value FROM json_each(@ids))",
                new { ids = JsonSerializer.Serialize(folga) }).Sum();
        // Seen ids are matched only where conciliado = 0 below, so an entry both reconciled and
        // seen is added once.
        if (vistos.Count is 0) return soma;   // sem vistos, só o conciliado
        foreach (var (data, valor) in _conn.Query<(string Data, decimal Valor)>(
            "SELECT data AS Data, valor AS Valor FROM lancamento WHERE conta_id = @contaId AND conciliado = 0 AND (data <= @ateIso OR id IN (SELECT value FROM json_each(@folga))) AND id IN (SELECT value FROM json_each(@vistos))",
            new { contaId, ateIso, vistos = JsonSerializer.Serialize(vistos), folga = JsonSerializer.Serialize(folga) }))
            if (DataCalendario.EhValida(data)) soma += valor;
        return soma;
    }

    /// <summary>Marca (ou desmarca) um lote de lançamentos como conciliados.</summary>
    public int Conciliar(IReadOnlyList<long> ids, bool conciliado = true)
    {
        return _timing.Run("Reconciliacao.Conciliar", () =>
        {
            // An empty batch returns 0 without touching the database.
            if (ids.Count is 0) return 0;
            // The ids go as one JSON array read by json_each, so the batch size needs no per-id
            // parameter.
            return _conn.Execute(
                "UPDATE lancamento SET conciliado = @v WHERE id IN (SELECT value FROM json_each(@ids))",
                new { v = conciliado ? 1 : 0, ids = JsonSerializer.Serialize(ids) });
        });
    }
}
