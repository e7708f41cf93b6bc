using Dapper;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O CONDÓMINIO que o dono altera à mão no Bens depois de gravado — à semelhança da isenção
/// de IR e de ser-mutuo-do-titular (que também não pertencem ao IDENTIDADE-DO-ROTEAMENTO).
/// Bandeira DO TITULAR — NUNCA reconstruir classe/tipo. ADR-016 · M139b.
/// </summary>
public sealed class M233_FundoDeAcoes : IMigration
{
    public int Version => 233;
    public string Name => "fundo-de-acoes";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // A base without aplicacao_financeira is left untouched rather than failing; this step
        // never creates the table.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='aplicacao_financeira'") == 0)
            return;                                         // conceito ainda não nasceu nesta versão

        // The column is added only when absent, so running the step again is a no-op. NOT NULL
        // with DEFAULT 0 lets existing rows pass, and the CHECK keeps the flag to 0 or 1.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name='fundo_de_acoes'") == 0)
            conn.Execute("ALTER TABLE aplicacao_financeira ADD COLUMN fundo_de_acoes INTEGER NOT NULL DEFAULT 0 CHECK (fundo_de_acoes IN (0,1));");
    }
}
