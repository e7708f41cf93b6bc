using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 46 — <c>darf</c> ganha a <b>TRAVA DE UNICIDADE</b> <c>(codigo, competencia,
/// COALESCE(pessoa_id, 0))</c>: <b>um documento fiscal existe UMA vez</b>.
/// <para>
/// <b>A higiene precede a trava</b>: se o banco já tiver DARFs duplicados, a migração
/// recusa com uma mensagem que diz quantos grupos há e como resolver, em vez de falhar
/// na criação do índice.
/// </para>
/// </summary>
public sealed class M046_DarfGanhaUnique : IMigration
{
    public int Version => 46;
    public string Name => "darf-ganha-unique";

    public void Up(SqliteConnection conn)
    {
        // The grouping uses the same key as the index below, COALESCE included, so a zero count
        // means the index creation cannot hit a duplicate. For example, two rows with equal codigo
        // and competencia and NULL pessoa_id form one group.
        using (var dup = conn.CreateCommand())
        {
            dup.CommandText =
                "SELECT COUNT(*) FROM (SELECT 1 FROM darf GROUP BY codigo, competencia, COALESCE(pessoa_id, 0) HAVING COUNT(*) > 1)";
            var grupos = Convert.ToInt64(dup.ExecuteScalar());
            if (grupos > 0)
                throw new InvalidOperationException(
                    $"Este banco tem {BRABELIX.Vocabulario.Plural.De(grupos, "grupo", "grupos")} de DARF DUPLICADO " +
                    $"(mesmo código, competência e recorte) — a migração {Version} não pode criar a trava de unicidade " +
                    "sobre eles. O arquivo NÃO está danificado: remova o DARF em dobro (um de cada grupo) numa versão " +
                    "anterior do BRABELIX e abra de novo. O backup pré-migração foi preservado.");
        }

        using var cmd = conn.CreateCommand();
        // COALESCE keeps rows with NULL pessoa_id from counting as distinct.
        cmd.CommandText = "CREATE UNIQUE INDEX ux_darf_documento ON darf (codigo, competencia, COALESCE(pessoa_id, 0));";
        cmd.ExecuteNonQuery();
    }
}
