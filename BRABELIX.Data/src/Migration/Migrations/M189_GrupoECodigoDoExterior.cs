using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// V2-17 — o código de grupo da aplicação no exterior. Texto livre e nulo:
/// a aplicação que não trouxer o código é caso de padrão, não erro.
///
/// Aditiva. Pula se a tabela aplicacao_exterior ainda não existe.
/// </summary>
public sealed class M189_GrupoECodigoDoExterior : IMigration
{
    /// <summary>
    /// Version 189 is the last step here.
    /// </summary>
    public int Version => 189;
    public string Name => "grupo-e-codigo-do-exterior";

    public void Up(SqliteConnection conn)
    {
        // Returns early when aplicacao_exterior does not exist, leaving the schema unchanged.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master "
            + "WHERE type='table' AND name='aplicacao_exterior'") == 0) return;

        // The column is added as nullable TEXT with no default, so existing applications keep NULL
        // and fall back to the default grouping.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('aplicacao_exterior') "
                + "WHERE name='grupo_codigo'") == 0)
            conn.Execute(
                "ALTER TABLE aplicacao_exterior ADD COLUMN grupo_codigo TEXT NULL;");
    }
}
