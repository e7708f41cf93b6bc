using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <c>darf.tributo</c> — o mesmo shape de <c>apuracao.tributo</c>, para a tela do imposto DEVIDO.
/// <para>Backfill com o MAPEAMENTO DETERMINÍSTICO documentado em código:
/// <c>6015 → rv_6015 · 0190 → carne_0190 · 4600 → cripto_4600</c>. Os demais códigos
/// recebem NULL.</para>
/// </summary>
public sealed class M059_DarfGanhaTributo : IMigration
{
    public int Version => 59;
    public string Name => "darf-ganha-tributo";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The column is new, so every row is NULL before the UPDATE, and codes outside the three
        // stay NULL. In the rebuilt index a NULL tributo counts as ''. Two documents that differ
        // only in tributo can coexist, but two with NULL tributo still collide. DROP INDEX has no
        // IF EXISTS, so the script aborts if ux_darf_documento is missing.
        cmd.CommandText = """

            ALTER TABLE darf ADD COLUMN tributo TEXT;
            UPDATE darf SET tributo = CASE codigo
                WHEN '6015' THEN 'rv_6015'
                WHEN '0190' THEN 'carne_0190'
                WHEN '4600' THEN 'cripto_4600'
                ELSE NULL END
            WHERE tributo IS NULL;
            DROP INDEX ux_darf_documento;
            CREATE UNIQUE INDEX ux_darf_documento ON darf (codigo, competencia, COALESCE(pessoa_id, 0), COALESCE(tributo, ''));
            """;
        cmd.ExecuteNonQuery();
    }
}
