using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M14 — cotação com PROVEDOR como dado estruturado. Aditiva: só ADD COLUMN.
/// Backfill CONSERVADOR: só carimbos de snapshot com o separador `' · '` ganham provedor
/// (o trecho antes do separador); os demais, inclusive os manuais, ficam NULL.
/// </summary>
public sealed class M014_CotacaoProvedor : IMigration
{
    public int Version => 14;
    public string Name => "cotacao-provedor";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The provider is the carimbo text before the first ' · ', trimmed; 'abc · 10:00' gives
        // 'abc'. INSTR > 1 skips carimbos without the separator and those starting with it, which
        // would yield an empty provider.
        cmd.CommandText = @"
ALTER TABLE cotacao_local ADD COLUMN provedor TEXT NULL;

-- BACKFILL CONSERVADOR: só onde o carimbo tem o separador ' · ' que o CarteiraViewModel escreveu.
-- Manual permanece NULL: cotação informada pelo usuário não tem provedor externo, e fingir que tem
-- seria pior que não saber. `manual` já é soberana por outro eixo (a coluna `fonte`).
UPDATE cotacao_local
   SET provedor = TRIM(SUBSTR(carimbo, 1, INSTR(carimbo, ' · ') - 1))
 WHERE fonte = 'snapshot'
   AND INSTR(carimbo, ' · ') > 1;";
        cmd.ExecuteNonQuery();
    }
}
