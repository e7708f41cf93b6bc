using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 45 — o financiamento fica <b>INTEIRO</b>: o contrato ganha os componentes
/// mensais de seguro e de taxa de administração, e previsto e lançamento ganham o elo com
/// a parcela.
/// <para>
/// <b>As duas colunas novas em <c>contrato_financiamento</c>.</b> <c>NULL</c> = o contrato
/// não tem aquele componente.
/// </para>
/// <para>
/// Nascem também, se ainda não existirem, as categorias de seguro e taxa adm de
/// financiamento e de entrada de financiamento, sob <c>V2-11-02</c>.
/// </para>
/// </summary>
public sealed class M045_FinanciamentoCosturado : IMigration
{
    public int Version => 45;
    public string Name => "financiamento-costurado-previsto-split";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // SQLite adds one column per ALTER, hence four statements. Existing rows get NULL, meaning
        // no component and no link. The NOT EXISTS guards turn a category insert into a no-op when
        // its code already exists. If no category has code V2-11-02, the subselect gives NULL and
        // the new category has no parent.
        cmd.CommandText = @"
ALTER TABLE contrato_financiamento ADD COLUMN seguro_mensal TEXT NULL;
ALTER TABLE contrato_financiamento ADD COLUMN taxa_adm_mensal TEXT NULL;
ALTER TABLE previsto ADD COLUMN parcela_id INTEGER NULL REFERENCES parcela(id) ON DELETE RESTRICT;
-- U137-R: o ELO dos lançamentos do split à parcela — sem ele, excluir a perna de juros deixava
-- o split manco em silêncio (saldo sobe, parcela paga, componente fica). Com o elo, a tela
-- BLOQUEIA a exclusão avulsa (split não se desfaz pela metade; estorno é fatia futura).
ALTER TABLE lancamento ADD COLUMN parcela_id INTEGER NULL REFERENCES parcela(id) ON DELETE RESTRICT;

INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, nao_consumo)
SELECT 'seguro e taxa adm de financiamento',
       (SELECT id FROM categoria WHERE codigo = 'V2-11-02'),
       'despesa', 1, datetime('now'), 'V2-11-02-04', 0
WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-02-04');

INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, nao_consumo)
SELECT 'entrada de financiamento',
       (SELECT id FROM categoria WHERE codigo = 'V2-11-02'),
       'nao_consumo', 1, datetime('now'), 'V2-11-02-05', 1
WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-02-05');";
        cmd.ExecuteNonQuery();
    }
}
