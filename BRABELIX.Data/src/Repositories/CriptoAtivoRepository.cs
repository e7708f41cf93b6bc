/*
 * Keeps the catalog of cryptocurrencies in the cripto_ativo table. Inserir stamps the creation
 * time and hands back a copy carrying the new id. Listar returns only active rows, sorted by
 * symbol. Obter looks a row up by id whatever its active flag.
 */
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Catálogo das criptomoedas — parâmetros e nomes do reduto cripto.
/// </summary>
public sealed class CriptoAtivoRepository : RepositorioBase
{
    /// <summary>
    /// The aliases map the snake_case columns onto the record's property names, which is how Dapper
    /// fills CriptoAtivo.
    /// </summary>
    private const string Cols = """
        id AS Id, simbolo AS Simbolo, nome AS Nome, ativa AS Ativa,
        criado_em AS CriadoEm
        """;

    public CriptoAtivoRepository(SqliteConnection conn, TimedExecutor? timing = null)
        : base(conn, timing) { }

    public CriptoAtivo Inserir(CriptoAtivo a) =>
        Timing.Run("CriptoAtivo.Inserir", () =>
        {
            var agora = Agora();
            // The INSERT and last_insert_rowid() run as one command on the same connection, so the
            // id read back is the one just created.
            var id = Conn.ExecuteScalar<long>(
                """
                INSERT INTO cripto_ativo(simbolo,nome,ativa,criado_em)
                VALUES(@Simbolo,@Nome,@Ativa,@Agora);
                SELECT last_insert_rowid();
                """,
                new { a.Simbolo, a.Nome, a.Ativa, Agora = agora });
            // The returned copy carries the same timestamp that was written, so the caller matches
            // the stored row without reading it again.
            return a with { Id = id, CriadoEm = agora };
        });

    /// <summary>Só as ativas — o dropdown do diálogo de negócio.</summary>
    public IReadOnlyList<CriptoAtivo> Listar() =>
        Timing.Run("CriptoAtivo.Listar", () =>
            Conn.Query<CriptoAtivo>(
                $"SELECT {Cols} FROM cripto_ativo WHERE ativa = 1 ORDER BY simbolo")
                .AsList());

    /// <summary>
    /// This does not filter on ativa, so an inactive asset still resolves here; a missing id gives
    /// null.
    /// </summary>
    public CriptoAtivo? Obter(long id) =>
        Timing.Run("CriptoAtivo.Obter", () =>
            Conn.QuerySingleOrDefault<CriptoAtivo>(
                $"SELECT {Cols} FROM cripto_ativo WHERE id=@id", new { id }));
}
