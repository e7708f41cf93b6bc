/*
 * Adds bem_id to apuracao and darf. It fills bem_id for legacy gcap rows only when exactly one
 * sold bem left in that competence month. Both unique keys are rebuilt with COALESCE(bem_id, 0),
 * so two sales in one month can hold separate rows.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A competência do GCAP é <b>do bem</b> (REQ-020): dois bens vendidos no mesmo mês são duas
/// apurações e dois DARFs.
/// </summary>
public sealed class M060_GcapPorBem : IMigration
{
    public int Version => 60;
    public string Name => "gcap-por-bem";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Trace: a gcap apuracao for year 2023 and month 5 gets bem_id only if exactly one
        // 'vendido' bem has a data_saida in May 2023; with zero or two matches it stays NULL.
        // Apuracao compares year and month as integers. Darf compares strftime('%Y-%m') text with
        // darf.competencia, so only darf rows stored as 'YYYY-MM' can match. The new darf key
        // holds every column of the M059 key plus bem_id, so rows that were unique before stay
        // unique and the index builds.
        cmd.CommandText = """

            ALTER TABLE apuracao ADD COLUMN bem_id INTEGER NULL REFERENCES bem(id);
            ALTER TABLE darf     ADD COLUMN bem_id INTEGER NULL REFERENCES bem(id);

            -- backfill DEFENSIVO do legado da U219: só o mês com UM bem vendido é inequívoco
            UPDATE apuracao SET bem_id = (
                SELECT b.id FROM bem b
                WHERE b.situacao='vendido' AND b.data_saida IS NOT NULL
                  AND CAST(strftime('%Y', b.data_saida) AS INTEGER) = apuracao.competencia_ano
                  AND CAST(strftime('%m', b.data_saida) AS INTEGER) = apuracao.competencia_mes)
            WHERE motor='gcap' AND bem_id IS NULL
              AND (SELECT COUNT(*) FROM bem b2
                   WHERE b2.situacao='vendido' AND b2.data_saida IS NOT NULL
                     AND CAST(strftime('%Y', b2.data_saida) AS INTEGER) = apuracao.competencia_ano
                     AND CAST(strftime('%m', b2.data_saida) AS INTEGER) = apuracao.competencia_mes) = 1;

            UPDATE darf SET bem_id = (
                SELECT b.id FROM bem b
                WHERE b.situacao='vendido' AND b.data_saida IS NOT NULL
                  AND strftime('%Y-%m', b.data_saida) = darf.competencia)
            WHERE tributo='gcap_4600' AND bem_id IS NULL
              AND (SELECT COUNT(*) FROM bem b2
                   WHERE b2.situacao='vendido' AND b2.data_saida IS NOT NULL
                     AND strftime('%Y-%m', b2.data_saida) = darf.competencia) = 1;

            -- as chaves ganham a dimensão BEM (sentinela 0 = sem-bem: os outros motores/tributos não mudam)
            DROP INDEX IF EXISTS ux_apuracao_dimensao;
            CREATE UNIQUE INDEX ux_apuracao_dimensao
                ON apuracao (motor, competencia_ano, COALESCE(competencia_mes, 0),
                             COALESCE(declaracao_id, 0), COALESCE(pessoa_id, 0), COALESCE(bem_id, 0));
            DROP INDEX IF EXISTS ux_darf_documento;
            CREATE UNIQUE INDEX ux_darf_documento
                ON darf (codigo, competencia, COALESCE(pessoa_id, 0), COALESCE(tributo, ''), COALESCE(bem_id, 0));
            """;
        cmd.ExecuteNonQuery();
    }
}
