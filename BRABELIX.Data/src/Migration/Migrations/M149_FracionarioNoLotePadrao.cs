using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O fracionário passa a ser o <b>mesmo</b> ativo do lote.
///
/// Antes criava-se um ativo irmão com sufixo F. Se o ativo do lote já existe, as referências ao fracionário
/// passam para ele e o fracionário é apagado; se não, o fracionário é renomeado para o ticker do lote.
/// </summary>
public sealed class M149_FracionarioNoLotePadrao : IMigration
{
    /// <summary>As tabelas que apontam para ativo. Só as que têm <c>ativo_id</c> no banco são atualizadas.</summary>
    private static readonly string[] Referencias =
        ["operacao", "provento", "evento_corporativo", "ativo_classe_anterior", "provento_compromisso", "provento_anunciado"];

    /// <summary>A versão.</summary>
    public int Version => 149;

    /// <summary>O nome.</summary>
    public string Name => "fracionario-no-lote-padrao";

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        // Tables without an ativo_id column are dropped from the list, so a name in Referencias
        // that isn't in the database is simply ignored.
        var demais = Referencias.Where(t => conn.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info(@t) WHERE name='ativo_id'", new { t }) > 0).ToList();

        // O ticker do lote é o do fracionário sem o F final.
        foreach (var (id, ticker) in conn.Query<(long, string)>("SELECT id AS Id, ticker AS Ticker FROM ativo WHERE ticker GLOB '[A-Z][A-Z][A-Z][A-Z][0-9]F' OR ticker GLOB '[A-Z][A-Z][A-Z][A-Z][0-9][0-9]F'").ToList())
        {
            // GLOB is case-sensitive and matches four letters, one or two digits and a final F.
            // For example, 'ABCD3F' becomes 'ABCD3' and 'ABCD11F' becomes 'ABCD11'.
            var padrao = ticker[..^1];

            var jaExiste = conn.ExecuteScalar<long?>(
                "SELECT id FROM ativo WHERE ticker=@padrao AND id<>@id", new { padrao, id });

            // References move to the lot asset before the delete, so no row points at the removed
            // asset. The candidate list was materialised with ToList, so these changes don't
            // disturb the loop.
            if (jaExiste is long dono)
            {
                foreach (var t in demais)
                    conn.Execute($"UPDATE {t} SET ativo_id=@a WHERE ativo_id=@id", new { a = dono, id });
                conn.Execute("DELETE FROM ativo WHERE id=@id", new { id });
            }
            else
            {
                // With no lot asset, renaming keeps the same id, so no reference needs updating.
                conn.Execute("UPDATE ativo SET ticker=@padrao WHERE id=@id", new { padrao, id });
            }
        }
    }
}
