using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O nome completo de um bem pode ser longo demais para as listas; o bem ganha um nome curto,
/// que fica NULL enquanto não for informado.
/// </summary>
public sealed class M181_NomeCurtoDoBem : IMigration
{
    public int Version => 181;
    public string Name => "nome-curto-do-bem";

    public void Up(SqliteConnection conn)
    {
        // Já aplicada, não se refaz.
        if (conn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM pragma_table_info('bem') WHERE name = 'nome_curto'") > 0) return;

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ALTER TABLE bem ADD COLUMN nome_curto TEXT NULL;";
        cmd.ExecuteNonQuery();
    }
}
