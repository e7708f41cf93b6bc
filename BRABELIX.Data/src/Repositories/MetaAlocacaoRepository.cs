using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// Repositório das ALOCAÇÕES de meta. Cada linha é um movimento no ledger da meta,
/// com sinal na coluna `valor` (+ reserva, − corrige); o progresso é a soma delas.
public sealed class MetaAlocacaoRepository : RepositorioBase
{
    /// <summary>
    /// Only the connection and optional timing are passed to the base.
    /// </summary>
    public MetaAlocacaoRepository(Microsoft.Data.Sqlite.SqliteConnection conn,
        BRABELIX.Data.Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    private const string Cols =
        "id AS Id, meta_id AS MetaId, aplicacao_id AS AplicacaoId, valor AS Valor, data AS Data, " +
        "motivo AS Motivo, criado_em AS CriadoEm";

    /// <summary>Grava um rateio, carimbando Id e CriadoEm.</summary>
    public MetaAlocacao Inserir(MetaAlocacao a) => Timing.Run("MetaAlocacao.Inserir", () =>
    {
        // CriadoEm is always the write time and ignores whatever the caller put in the record.
        string agora = Agora();
        // The id comes from last_insert_rowid() in the same command, on this connection.
        long id = Conn.ExecuteScalar<long>(
            "INSERT INTO meta_alocacao(meta_id,aplicacao_id,valor,data,motivo,criado_em) " +
            "VALUES(@MetaId,@AplicacaoId,@Valor,@Data,@Motivo,@Agora); SELECT last_insert_rowid();",
            new { a.MetaId, a.AplicacaoId, a.Valor, a.Data, a.Motivo, Agora = agora });
        // The copy carries the new id and timestamp, and every other field is kept as the caller
        // passed it.
        return a with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// Progresso da meta = SOMA das suas linhas, filtradas no SQL; linhas com data
    /// malformada no disco ficam fora da soma.
    /// <paramref name="ate"/>: se informado, soma SÓ rateios com
    /// <c>data &lt;= ate</c> — o progresso EM UMA DATA PASSADA.
    /// </summary>
    public decimal Progresso(long metaId, string? ate = null) =>
        Timing.Run("MetaAlocacao.Progresso", () => Somar(
            "SELECT data, valor FROM meta_alocacao WHERE meta_id=@id" + (ate == null ? "" : " AND data <= @ate"),
            new { id = metaId, ate }));

    /// <summary>
    /// Quanto desta aplicação já está TRAVADO em metas: soma das linhas de rateio das
    /// metas VIVAS nela, sem as de data malformada.
    /// <paramref name="ate"/>: se informado, soma SÓ rateios com <c>data &lt;= ate</c>
    /// — o travado EM UMA DATA PASSADA.
    /// </summary>
    public decimal AlocadoNaAplicacao(long aplicacaoId, string? ate = null) =>
        Timing.Run("MetaAlocacao.AlocadoNaAplicacao", () => Somar(
            "SELECT a.data, a.valor FROM meta_alocacao a JOIN meta m ON m.id = a.meta_id " +
            "WHERE a.aplicacao_id=@id AND m.encerrada_em IS NULL" + (ate == null ? "" : " AND a.data <= @ate"),
            new { id = aplicacaoId, ate }));

    /// <summary>
    /// O alocado nesta aplicação, agrupado por meta VIVA, do maior para o menor; metas
    /// cuja soma dá zero ficam de fora, e linhas de data malformada também.
    /// <paramref name="ate"/>: se informado, só os rateios com <c>data &lt;= ate</c>.
    /// </summary>
    public IReadOnlyList<(long MetaId, decimal Valor)> PorMetaNaAplicacao(long aplicacaoId, string? ate = null) =>
        Timing.Run("MetaAlocacao.PorMetaNaAplicacao", () => Conn.Query<(long MetaId, string? Data, decimal Valor)>(
                "SELECT a.meta_id AS MetaId, a.data AS Data, a.valor AS Valor FROM meta_alocacao a JOIN meta m ON m.id = a.meta_id " +
                "WHERE a.aplicacao_id=@id AND m.encerrada_em IS NULL" + (ate == null ? "" : " AND a.data <= @ate"),
                new { id = aplicacaoId, ate })
            .Where(l => BRABELIX.Data.Domain.DataCalendario.EhValida(l.Data))
            .GroupBy(l => l.MetaId)
            .Select(g => (MetaId: g.Key, Valor: g.Sum(x => x.Valor)))
            .Where(x => x.Valor != 0)
            .OrderByDescending(x => x.Valor)
            .ToList());

    private decimal Somar(string sql, object p)
    {
        // No rows, or only rejected rows, give a sum of 0.
        decimal soma = 0;
        foreach (var l in Conn.Query<(string? Data, decimal Valor)>(sql, p))
            if (BRABELIX.Data.Domain.DataCalendario.EhValida(l.Data)) soma += l.Valor;
        return soma;
    }
}
