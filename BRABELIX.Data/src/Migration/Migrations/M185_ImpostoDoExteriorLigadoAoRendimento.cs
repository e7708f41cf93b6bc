using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// V2-17-01 — o imposto pago no exterior ligado ao rendimento que o gerou.
/// Sem a coluna entre aquele pagamento e o rendimento não há o que somar no
/// informe.
///
/// Dentro da própria evento_exterior, por chave estrangeira para a mesma
/// tabela, e não tabela filha: apagar o rendimento leva junto o imposto
/// ligado a ele. Nulo quando não há rendimento ligado.
/// </summary>
public sealed class M185_ImpostoDoExteriorLigadoAoRendimento : IMigration
{
    public int Version => 185;
    public string Name => "imposto-do-exterior-ligado-ao-rendimento";

    public void Up(SqliteConnection conn)
    {
        // Returns early when evento_exterior is absent, so neither the column nor the index is
        // created.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='evento_exterior'")
            == 0) return;

        // A self reference with ON DELETE CASCADE means deleting a row also deletes every row
        // whose rendimento_id points to it.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('evento_exterior') "
                + "WHERE name='rendimento_id'") == 0)
            conn.Execute(
                "ALTER TABLE evento_exterior ADD COLUMN rendimento_id "
                + "INTEGER NULL REFERENCES evento_exterior(id) ON DELETE CASCADE;");

        // The index covers lookups by rendimento_id and the cascade, and it is created even when
        // the column was already there.
        conn.Execute(
            "CREATE INDEX IF NOT EXISTS ix_evento_ext_rendimento "
            + "ON evento_exterior(rendimento_id);");
    }
}
