/*
 * Up adds a nullable para_quem_id to lancamento_parte when it is missing, then always drops and
 * recreates the lancamento_por_parte view. The view LEFT JOINs each lancamento to its parts: a
 * lancamento with parts yields one row per part, and one without parts yields a single row with
 * NULL part columns. valor and para_quem_id come from the part and fall back to the lancamento, so
 * a part with valor 30 and no person, under a lancamento for person 5, gives valor 30 and
 * para_quem_id 5. categoria_id instead follows p.id, so a part with no category yields NULL.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

public sealed class M174_ParaQuemPorParte : IMigration
{
    public int Version => 174;
    public string Name => "para-quem-por-parte";

    public void Up(SqliteConnection conn)
    {
        // Guarda idempotente, como na 172.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('lancamento_parte') WHERE name='para_quem_id'") == 0)
        {
            conn.Execute(
                "ALTER TABLE lancamento_parte ADD COLUMN para_quem_id INTEGER NULL " +
                "REFERENCES pessoa(id) ON DELETE SET NULL");
        }

        // A view é recriada para que o «para quem» venha da parte e, na falta dela,
        // do lançamento.
        conn.Execute(@"
DROP VIEW IF EXISTS lancamento_por_parte;
CREATE VIEW lancamento_por_parte AS
SELECT l.id               AS id,
       l.conta_id         AS conta_id,
       l.data             AS data,
       COALESCE(p.valor, l.valor) AS valor,
       CASE WHEN p.id IS NULL THEN l.categoria_id ELSE p.categoria_id END AS categoria_id,
       l.descricao        AS descricao,
       l.transferencia_id AS transferencia_id,
       l.origem_id        AS origem_id,
       l.criado_em        AS criado_em,
       l.id_externo       AS id_externo,
       l.observacao       AS observacao,
       l.conciliado       AS conciliado,
       l.anexo_id         AS anexo_id,
       l.bem_id           AS bem_id,
       l.parcela_id       AS parcela_id,
       l.beneficiario_id  AS beneficiario_id,
       l.compra_parcelada_id AS compra_parcelada_id,
       l.ir_retido        AS ir_retido,
       l.inss_retido      AS inss_retido,
       l.fonte_pagadora   AS fonte_pagadora,
       p.id               AS parte_id,
       p.ordem            AS parte_ordem,
       p.tag_id           AS parte_tag_id,
       COALESCE(p.para_quem_id, l.para_quem_id) AS para_quem_id
  FROM lancamento l
  LEFT JOIN lancamento_parte p ON p.lancamento_id = l.id;");
    }
}
