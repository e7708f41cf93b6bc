/*
 * Appends dated events for a financial application to evento_aplicacao, lists them up to a cutoff
 * date, and deletes them by id. Each operation runs through Timing under its own name.
 */
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

public sealed class EventoAplicacaoRepository(SqliteConnection conn, TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    private const string Cols = "id AS Id, aplicacao_id AS AplicacaoId, tipo AS Tipo, data AS Data, valor AS Valor, origem_id AS OrigemId, criado_em AS CriadoEm";

    public EventoAplicacao Inserir(EventoAplicacao e, Microsoft.Data.Sqlite.SqliteTransaction? tx = null) => Timing.Run("EventoAplicacao.Inserir", () =>
    {
        var agora = Agora();
        // tx is passed to the command so the insert can join a transaction the caller already
        // holds.
        var id = Conn.ExecuteScalar<long>("INSERT INTO evento_aplicacao(aplicacao_id,tipo,data,valor,origem_id,criado_em) VALUES(@AplicacaoId,@Tipo,@Data,@Valor,@OrigemId,@Agora); SELECT last_insert_rowid();",
            new { e.AplicacaoId, e.Tipo, e.Data, e.Valor, e.OrigemId, Agora = agora }, tx);
        return e with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// The cutoff is inclusive and is compared as text, so ateIso must use the same format as the
    /// stored data values.
    /// </summary>
    public IReadOnlyList<EventoAplicacao> DaAplicacaoAte(long aplicacaoId, string ateIso) => Timing.Run("EventoAplicacao.DaAplicacaoAte",
        () => Conn.Query<EventoAplicacao>($"SELECT {Cols} FROM evento_aplicacao WHERE aplicacao_id=@aplicacaoId AND data<=@ateIso ORDER BY data, id",
            new { aplicacaoId, ateIso }).ToList());

    public int Excluir(long id) => Timing.Run("EventoAplicacao.Excluir", () => Conn.Execute("DELETE FROM evento_aplicacao WHERE id=@id", new { id }));
}
