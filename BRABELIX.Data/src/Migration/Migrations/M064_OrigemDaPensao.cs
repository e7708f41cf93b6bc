using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>A origem da pensão</b>: por ato do Judiciário, por acordo homologado ou por escritura pública.
/// <para>A coluna traz UM valor: <c>judicial | acordo_homologado | escritura_publica</c>;
/// NULL = ainda não registrado.</para>
/// <para><b>O que a coluna NÃO resolve:</b> ela só deixa o usuário registrar por qual processo a
/// obrigação nasceu — ⛔ não decide a dedução. O cálculo/parecer do IRPF é do <b>CONTADOR</b>.</para>
/// </summary>
public sealed class M064_OrigemDaPensao : IMigration
{
    public int Version => 64;
    public string Name => "origem-da-pensao";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // SQLite accepts this ADD COLUMN because its NULL default passes the CHECK, so existing
        // beneficiaries stay unregistered. The origin is stored per beneficiario, one value for
        // all of that payee's payments.
        cmd.CommandText = """

            ALTER TABLE beneficiario ADD COLUMN origem_obrigacao TEXT NULL
                CHECK (origem_obrigacao IS NULL OR origem_obrigacao IN ('judicial','acordo_homologado','escritura_publica'));
            """;
        cmd.ExecuteNonQuery();
    }
}
