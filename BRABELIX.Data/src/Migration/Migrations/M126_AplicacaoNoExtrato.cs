using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M126 — a aplicação passa a registrar no extrato: evento_aplicacao
/// ganha lancamento_id, e nascem as categorias de aporte e de resgate.
/// </summary>
public sealed class M126_AplicacaoNoExtrato : IMigration
{
    public int Version => 126;
    public string Name => "aplicacao-no-extrato";

    /// <summary>
    /// Os códigos das categorias de aporte, resgate e rendimento.
    /// </summary>
    public const string CodigoAporte = "V2-11-05-03";
    /// <summary>
    /// These codes are repeated as literals in the SQL below, which does not read the constants, so
    /// a change must be made in both places.
    /// </summary>
    public const string CodigoResgate = "V2-11-05-04";
    public const string CodigoRendimento = "V2-15-02-03";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        bool temColuna = false;
        using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "PRAGMA table_info(evento_aplicacao);";
            using var rd = probe.ExecuteReader();
            while (rd.Read())
                if (rd.GetString(1).Equals("lancamento_id", StringComparison.Ordinal)) temColuna = true;
        }

        using var cmd = conn.CreateCommand();
        // When the column already exists, the prefix is an empty string and only the two category
        // inserts run. Neither insert checks that V2-11-05 exists; if it is absent, pai_id becomes
        // NULL.
        cmd.CommandText = (temColuna
                ? ""
                : "ALTER TABLE evento_aplicacao ADD COLUMN lancamento_id INTEGER NULL REFERENCES lancamento(id) ON DELETE SET NULL;" +
                  "CREATE INDEX IF NOT EXISTS ix_evento_aplic_lanc ON evento_aplicacao(lancamento_id);")
            + @"
INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo)
SELECT 'aporte em aplicação', (SELECT id FROM categoria WHERE codigo = 'V2-11-05'), 'nao_consumo', 1, datetime('now'), 'V2-11-05-03', 'Finanças', 1, 'investimento', 'fora_da_cesta'
WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05-03');
INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo)
SELECT 'resgate de aplicação', (SELECT id FROM categoria WHERE codigo = 'V2-11-05'), 'nao_consumo', 1, datetime('now'), 'V2-11-05-04', 'Finanças', 1, 'fora_da_cesta', 'fora_da_cesta'
WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05-04');";
        cmd.ExecuteNonQuery();
    }
}
