/*
 * Rebuilds evento_exterior so its tipo CHECK also accepts aporte and alienacao and the table gains
 * a quantidade column, then creates the index by application and date. ReconstrutorDeTabela
 * creates the new table, copies the listed columns and swaps it in under the old name. The index
 * statement runs afterwards against that final name.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// 🔴 <b>83 · Investimentos no exterior — aportes e alienações (U258, C-355)</b>
///
/// <c>evento_exterior</c> é reconstruída para aceitar os tipos <c>aporte</c> e
/// <c>alienacao</c>, com a coluna <c>quantidade</c> exigida neles e nula nos demais.
/// </summary>
public sealed class M083_ExteriorAporteEAlienacao : IMigration
{
    public int Version => 83;
    public string Name => "exterior-aporte-e-alienacao";
    /// <summary>
    /// True because the table is rebuilt, and M085 notes that SQLite can only change a CHECK by
    /// rebuilding with the FKs switched off.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    /// <summary>
    /// Runs one statement with no parameters and disposes the command afterwards.
    /// </summary>
    private static void Exec(SqliteConnection conn, string sql)
    {
        using var c = conn.CreateCommand();
        c.CommandText = sql;
        c.ExecuteNonQuery();
    }

    public void Up(SqliteConnection conn)
    {
        // The copied column list leaves quantidade out, so every copied row gets NULL there. The
        // last CHECK allows that only for types other than aporte and alienacao. The final null
        // means there is no step after the copy, as in M085.
        ReconstrutorDeTabela.Reconstruir(conn, "evento_exterior",
            """

            CREATE TABLE evento_exterior_nova (
                id                    INTEGER PRIMARY KEY AUTOINCREMENT,
                aplicacao_exterior_id INTEGER NOT NULL REFERENCES aplicacao_exterior(id) ON DELETE RESTRICT,
                -- 🔴 U258 (C-355) · aporte (compra de unidades) e alienacao (venda) — Lei 14.754, art. 3º, § 1º, II e § 2º
                tipo                  TEXT NOT NULL CHECK (tipo IN ('rendimento','perda','imposto_pago','aporte','alienacao')),
                data                  TEXT NOT NULL,
                valor_moeda           TEXT NOT NULL,                 -- no aporte/alienacao: o TOTAL pago/recebido na moeda
                cotacao_informada     TEXT NOT NULL,                 -- PTAX venda, fato gerador (4 casas preservadas)
                valor_brl             TEXT NOT NULL,                 -- gravado p/ auditoria; recompute confere = moeda×cotação (no aporte: o CUSTO em BRL)
                imposto_reembolsavel  INTEGER,                       -- só p/ imposto_pago; NULL nos demais (CHECK abaixo)
                origem_id             INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
                criado_em             TEXT NOT NULL,
                quantidade            TEXT,                          -- unidades do papel: EXIGIDA no aporte/alienacao, NULA nos demais (CHECK abaixo)
                CHECK (
                    (tipo =  'imposto_pago' AND imposto_reembolsavel IN (0,1)) OR
                    (tipo <> 'imposto_pago' AND imposto_reembolsavel IS NULL)
                ),
                CHECK ((tipo IN ('aporte','alienacao')) = (quantidade IS NOT NULL))
            );
            """,
            "evento_exterior_nova",
            new[]
            {
                "id", "aplicacao_exterior_id", "tipo", "data", "valor_moeda", "cotacao_informada",
                "valor_brl", "imposto_reembolsavel", "origem_id", "criado_em",
            },
            null);
        // IF NOT EXISTS keeps this harmless if an index with this name is already there after the
        // rebuild.
        Exec(conn, "CREATE INDEX IF NOT EXISTS ix_evento_ext_aplic_data ON evento_exterior(aplicacao_exterior_id, data);");
    }
}
