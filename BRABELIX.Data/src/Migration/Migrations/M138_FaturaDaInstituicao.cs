using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A fatura como <b>agrupadora de verdade</b>, do lado da instituição — não só o número do documento.
///
/// Uma tabela própria, e não reaproveitar a <c>competencia_fatura</c>: aquela é a fatura que o <b>usuário
/// paga</b>, com metodologia própria. Estes são os números que a <b>instituição</b> informou.
///
/// <c>id_externo</c> é o identificador da instituição, o mesmo que o lançamento cita em <c>fatura_externa</c>.
/// </summary>
public sealed class M138_FaturaDaInstituicao : IMigration
{
    /// <summary>A versão.</summary>
    public int Version => 138;

    /// <summary>O nome.</summary>
    public string Name => "of-fatura-da-instituicao";

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        // A fatura de origem de cada lançamento, pelo identificador da instituição.
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT count(*) FROM pragma_table_info('lancamento') WHERE name='fatura_externa'";
            // The ALTER and the index share one command, so the index is created here only when
            // this migration adds the column.
            if (Convert.ToInt64(check.ExecuteScalar()) == 0)
            {
                using var alter = conn.CreateCommand();
                alter.CommandText = "ALTER TABLE lancamento ADD COLUMN fatura_externa TEXT NULL; CREATE INDEX IF NOT EXISTS ix_lancamento_fatura_externa ON lancamento(fatura_externa);";
                alter.ExecuteNonQuery();
            }
        }

        using var cmd = conn.CreateCommand();
        // id_externo as primary key allows one row per institution invoice. Deleting an account
        // cascades to its invoices when foreign keys are enforced. The index covers lookups by
        // account ordered by due date.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS of_fatura (
                id_externo  TEXT PRIMARY KEY,
                conta_id    INTEGER NOT NULL REFERENCES conta(id) ON DELETE CASCADE,
                fechamento  TEXT NULL,
                vencimento  TEXT NOT NULL,
                total       TEXT NOT NULL,
                minimo      TEXT NULL,
                lido_em     TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_of_fatura_conta ON of_fatura(conta_id, vencimento);
            """;
        cmd.ExecuteNonQuery();
    }
}
