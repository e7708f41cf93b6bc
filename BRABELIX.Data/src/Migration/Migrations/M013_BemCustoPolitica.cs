using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M13 — política de custo por bem: custo TOTAL vs CONSERVADOR (só a parte financiada).
/// Default TOTAL. `bem_componente` é recriada (CREATE nova → INSERT … SELECT → DROP → RENAME)
/// para alargar o CHECK de `tipo`; os componentes existentes atravessam intactos.
/// </summary>
public sealed class M013_BemCustoPolitica : IMigration
{
    public int Version => 13;
    public string Name => "bem-custo-politica";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The ADD COLUMN default fills every existing bem with 'total'. SQLite cannot alter a
        // CHECK, so bem_componente is rebuilt: copy keeping ids, then drop and rename. The index
        // is recreated because DROP TABLE removed it. The new list keeps the four old tipos, so
        // every copied row passes.
        cmd.CommandText = @"
ALTER TABLE bem ADD COLUMN politica_custo TEXT NOT NULL DEFAULT 'total'
    CHECK (politica_custo IN ('total','conservador'));

CREATE TABLE bem_componente_new (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    bem_id      INTEGER NOT NULL REFERENCES bem(id) ON DELETE RESTRICT,
    tipo        TEXT NOT NULL CHECK (tipo IN (
                    'custo_aquisicao','parcela','benfeitoria','itbi_escritura',
                    'entrada','amortizacao','juros','seguro','tarifa','multa')),
    data        TEXT NOT NULL,
    valor       TEXT NOT NULL,
    contrato_id INTEGER REFERENCES contrato_financiamento(id) ON DELETE RESTRICT,
    origem_id   INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em   TEXT NOT NULL
);
INSERT INTO bem_componente_new (id,bem_id,tipo,data,valor,contrato_id,origem_id,criado_em)
    SELECT id,bem_id,tipo,data,valor,contrato_id,origem_id,criado_em FROM bem_componente;
DROP TABLE bem_componente;
ALTER TABLE bem_componente_new RENAME TO bem_componente;
CREATE INDEX ix_bem_comp_bem_data ON bem_componente(bem_id, data);
";
        cmd.ExecuteNonQuery();
    }
}
