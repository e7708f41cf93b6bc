using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M039 — CARREGAM: o bem e o financiamento ganham VÍNCULO COM A PESSOA que os carrega.
/// <c>pessoa_id</c> NULL-ável, com <c>ON DELETE RESTRICT</c>.
/// </summary>
/// <remarks>
/// • ADIÇÃO pura: o vínculo NÃO é arbitrado por palpite algum — declarar a posse É o propósito
///   do campo. Linhas antigas (NULL) valem «sem carregado declarado».
/// </remarks>
public sealed class M039_BemEDividaCarregamPessoa : IMigration
{
    public int Version => 39;
    public string Name => "bem-e-divida-carregam-pessoa";

    public void Up(SqliteConnection conn)
    {
        using var add = conn.CreateCommand();
        // Existing rows get NULL. RESTRICT blocks deleting a pessoa still referenced by a bem or
        // contract. The indexes serve that lookup and per-person queries.
        add.CommandText = @"
ALTER TABLE bem ADD COLUMN pessoa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT;
CREATE INDEX IF NOT EXISTS ix_bem_pessoa ON bem(pessoa_id);
ALTER TABLE contrato_financiamento ADD COLUMN pessoa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT;
CREATE INDEX IF NOT EXISTS ix_contrato_pessoa ON contrato_financiamento(pessoa_id);";
        add.ExecuteNonQuery();
    }
}
