namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>M087 — Regra de categoria aprendida (U270, C-366)</b>
///
/// <para>Esta tabela é só chave de regra → categoria, com quantas vezes a regra foi vista: a
/// memória não é prova, só PROPÕE.</para>
///
/// <para>Chave composta, não "palavra solta": a chave é o cabeçalho do lançamento —
/// contraparte e descrição normalizadas juntas.</para>
/// </summary>
public sealed class M087_RegraDeCategoria : IMigration
{
    public int Version => 87;
    public string Name => "regra-de-categoria-aprendida";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // One rule per key, since chave is the primary key. vezes starts at 1 when an insert
        // leaves it out. IF NOT EXISTS keeps a rerun from failing on the existing table.
        using var cmd = conn.CreateCommand();
        // ON DELETE CASCADE: apagada a categoria, a regra que apontava para ela vai junto.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS regra_categoria (
                chave         TEXT PRIMARY KEY,
                categoria_id  INTEGER NOT NULL REFERENCES categoria(id) ON DELETE CASCADE,
                vezes         INTEGER NOT NULL DEFAULT 1,
                atualizado_em TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }
}
