/*
 * Records imported files in the origem_import table and reads them back by id or by file hash.
 * Inserir stamps the import time itself and returns the record with the new row id.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Repositories;

public sealed class OrigemImportRepository : RepositorioBase
{
    /// <summary>
    /// Aliases map the snake_case columns onto the OrigemImport properties that Dapper fills.
    /// </summary>
    private const string Cols =
        "id AS Id, tipo AS Tipo, arquivo_nome AS ArquivoNome, arquivo_hash AS ArquivoHash, " +
        "layout AS Layout, importado_em AS ImportadoEm";

    public OrigemImportRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public OrigemImport Inserir(OrigemImport o) => Timing.Run("OrigemImport.Inserir", () =>
    {
        var agora = Agora();
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO origem_import(tipo,arquivo_nome,arquivo_hash,layout,importado_em) " +
            "VALUES(@Tipo,@ArquivoNome,@ArquivoHash,@Layout,@Agora); SELECT last_insert_rowid();",
            new { o.Tipo, o.ArquivoNome, o.ArquivoHash, o.Layout, Agora = agora });
        // Returns a copy carrying the generated id and timestamp; the caller's instance keeps its
        // old values.
        return o with { Id = id, ImportadoEm = agora };
    });

    public OrigemImport? Obter(long id) => Timing.Run("OrigemImport.Obter", () =>
        Conn.QuerySingleOrDefault<OrigemImport>(
            $"SELECT {Cols} FROM origem_import WHERE id=@id", new { id }));

    /// <summary>
    /// If several imports share the hash, the highest id (the last inserted) wins; returns null
    /// when none match.
    /// </summary>
    public OrigemImport? PorHash(string arquivoHash) => Timing.Run("OrigemImport.PorHash", () =>
        Conn.QueryFirstOrDefault<OrigemImport>(
            $"SELECT {Cols} FROM origem_import WHERE arquivo_hash=@arquivoHash ORDER BY id DESC LIMIT 1",
            new { arquivoHash }));
}
