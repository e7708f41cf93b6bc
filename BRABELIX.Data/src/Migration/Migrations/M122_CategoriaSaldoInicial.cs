/*
 * Seeds category V2-11-05-02 as a child of V2-11-05, marked nao_consumo and placed in group
 * Finanças.
 */
namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M122 — a categoria do saldo inicial informado pela instituição
/// (V2-11-05-02), sob V2-11-05 (Finanças).
/// </summary>
public sealed class M122_CategoriaSaldoInicial : IMigration
{
    public int Version => 122;
    public string Name => "categoria-saldo-inicial";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The INSERT ... SELECT adds no row when code V2-11-05-02 already exists, so a rerun makes
        // no duplicate. It also adds nothing when parent V2-11-05 is missing, so no category is
        // left with a null pai_id.
        cmd.CommandText = @"
INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, nao_consumo, grupo)
SELECT 'saldo inicial informado pela instituição', (SELECT id FROM categoria WHERE codigo = 'V2-11-05'), 'nao_consumo', 1, datetime('now'), 'V2-11-05-02', 1, 'Finanças'
 WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05-02')
   AND EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05');";
        cmd.ExecuteNonQuery();
    }
}
