using System;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M16 — valor de mercado GERENCIAL do bem (`valor_mercado` + `valor_mercado_em`).
/// <para>
/// SÓ O DADO: `ADD COLUMN` simples, ambos NULL, sem recriação de tabela nem reescrita de linha.
/// Valor SEM data não afirma de quando é; data SEM valor não é nada: gatilhos de INSERT e UPDATE
/// abortam quando só um dos dois está preenchido.
/// </para>
/// </summary>
public sealed class M016_BemValorMercado : IMigration
{
    public int Version => 16;
    public string Name => "bem-valor-mercado";

    public void Up(SqliteConnection conn)
    {
        // A re-execução num banco já atravessado é no-op, não "duplicate column name".
        bool jaTemColuna;
        using (var verifica = conn.CreateCommand())
        {
            // Only the column add needs this check. The triggers below use IF NOT EXISTS, so both
            // parts are no-ops on a second run.
            verifica.CommandText = "SELECT COUNT(*) FROM pragma_table_info('bem') WHERE name = 'valor_mercado';";
            jaTemColuna = Convert.ToInt32(verifica.ExecuteScalar()) > 0;
        }
        if (!jaTemColuna)
        {
            using var ddl = conn.CreateCommand();
            ddl.CommandText = @"
-- §: GERENCIAL, ≠ declarável. Ausente ⇒ o app SINALIZA a lacuna, NUNCA substitui pelo custo.
ALTER TABLE bem ADD COLUMN valor_mercado    TEXT NULL;
ALTER TABLE bem ADD COLUMN valor_mercado_em TEXT NULL;";
            ddl.ExecuteNonQuery();
        }

        // Pareamento barrado no banco, idêntico em insert e update: um fica NULL ⇒ o outro também,
        // e um update que deixe só uma das duas colunas preenchida aborta em vez de divorciar o par.
        using var tri = conn.CreateCommand();
        // WHEN compares the two IS NOT NULL results. A value without a date, or a date without a
        // value, aborts the statement; both set or both NULL pass. Existing rows start with both
        // NULL and already comply. The update trigger has no OF clause, so it also fires when
        // unrelated columns change and checks the pair as it will be after the update.
        tri.CommandText = @"
CREATE TRIGGER IF NOT EXISTS tr_bem_valor_mercado_sse_insert
BEFORE INSERT ON bem
FOR EACH ROW WHEN (NEW.valor_mercado IS NOT NULL) <> (NEW.valor_mercado_em IS NOT NULL)
BEGIN
    SELECT RAISE(ABORT, 'valor de mercado e a data da avaliacao andam juntos: valor sem data e ficcao, e data sem valor nao e nada');
END;

CREATE TRIGGER IF NOT EXISTS tr_bem_valor_mercado_sse_update
BEFORE UPDATE ON bem
FOR EACH ROW WHEN (NEW.valor_mercado IS NOT NULL) <> (NEW.valor_mercado_em IS NOT NULL)
BEGIN
    SELECT RAISE(ABORT, 'valor de mercado e a data da avaliacao andam juntos: valor sem data e ficcao, e data sem valor nao e nada');
END;";
        tri.ExecuteNonQuery();
    }
}
