using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// v65 — o esquema que o programa lê e que nenhuma migration da lista cria: as versões 65 a 80
/// não estão na lista, e o que elas deixavam na base vem aqui, numa só. As migrations seguintes
/// contam com isto: a visão <c>lancamento_por_parte</c> (M098) lê <c>compra_parcelada_id</c>,
/// <c>ir_retido</c>, <c>inss_retido</c> e <c>fonte_pagadora</c>; a M150 procura no bem o CHECK
/// <c>grupo_dirpf IN ('imovel','movel')</c>; a M183 altera <c>compra_parcelada</c>.
/// O resto são as colunas e tabelas que os repositórios gravam e leem.
/// </summary>
public sealed class M065_EsquemaSemMigracao : IMigration
{
    public int Version => 65;
    public string Name => "esquema-sem-migracao";

    /// <summary>O bem é reconstruído para ganhar o CHECK do grupo.</summary>
    public bool PrecisaFkDesligada => true;

    public void Up(SqliteConnection conn)
    {
        conn.Execute("""
            CREATE TABLE IF NOT EXISTS compra_parcelada (
                id             INTEGER PRIMARY KEY AUTOINCREMENT,
                conta_id       INTEGER NOT NULL REFERENCES conta(id) ON DELETE RESTRICT,
                descricao      TEXT NOT NULL,
                valor_total    TEXT NOT NULL,
                parcelas_total INTEGER NOT NULL,
                data_compra    TEXT NOT NULL,
                categoria_id   INTEGER REFERENCES categoria(id) ON DELETE SET NULL,
                criado_em      TEXT NOT NULL
            );
            ALTER TABLE lancamento ADD COLUMN compra_parcelada_id INTEGER REFERENCES compra_parcelada(id) ON DELETE SET NULL;
            ALTER TABLE lancamento ADD COLUMN ir_retido TEXT;
            ALTER TABLE lancamento ADD COLUMN inss_retido TEXT;
            ALTER TABLE lancamento ADD COLUMN fonte_pagadora TEXT;
            ALTER TABLE lancamento ADD COLUMN pagamento_no_ir INTEGER;
            CREATE INDEX IF NOT EXISTS ix_lancamento_compra_parcelada ON lancamento(compra_parcelada_id);

            CREATE TABLE IF NOT EXISTS ajuste_daa (
                ano       INTEGER NOT NULL,
                campo     TEXT NOT NULL,
                valor     TEXT NOT NULL,
                criado_em TEXT NOT NULL,
                PRIMARY KEY (ano, campo)
            );

            ALTER TABLE conta ADD COLUMN agencia TEXT;
            ALTER TABLE conta ADD COLUMN numero TEXT;
            ALTER TABLE contrato_financiamento ADD COLUMN tipo_credor TEXT;
            ALTER TABLE aplicacao_financeira ADD COLUMN cnpj TEXT;
            ALTER TABLE aplicacao_financeira ADD COLUMN subclasse TEXT;
            ALTER TABLE aplicacao_financeira ADD COLUMN titulo TEXT;
            ALTER TABLE aplicacao_financeira ADD COLUMN vencimento TEXT;
            ALTER TABLE aplicacao_exterior ADD COLUMN ticker TEXT;
            ALTER TABLE aplicacao_exterior ADD COLUMN quantidade TEXT;

            CREATE TABLE IF NOT EXISTS catalogo_fundo (
                cnpj             TEXT NOT NULL,
                subclasse        TEXT NOT NULL DEFAULT '',
                nivel            TEXT,
                nome             TEXT NOT NULL,
                situacao         TEXT,
                classificacao    TEXT,
                trib_longo_prazo TEXT,
                subclasse_nome   TEXT,
                fonte            TEXT NOT NULL,
                vigencia_inicio  TEXT NOT NULL,
                vigencia_fim     TEXT,
                PRIMARY KEY (cnpj, subclasse)
            );
            CREATE INDEX IF NOT EXISTS ix_catalogo_fundo_nome ON catalogo_fundo(nome);

            CREATE TABLE IF NOT EXISTS aplicacao_conta_relacao (
                aplicacao_id INTEGER NOT NULL,
                conta_id     INTEGER NOT NULL,
                papel        TEXT NOT NULL,
                PRIMARY KEY (aplicacao_id, conta_id, papel)
            );
            CREATE TABLE IF NOT EXISTS lancamento_aplicacao (
                importacao_item_id INTEGER NOT NULL,
                aplicacao_id       INTEGER NOT NULL,
                tipo_movimento     TEXT,
                PRIMARY KEY (importacao_item_id, aplicacao_id)
            );
            CREATE TABLE IF NOT EXISTS aplicacao_financeira_ofx_link (
                id                      INTEGER PRIMARY KEY AUTOINCREMENT,
                aplicacao_financeira_id INTEGER NOT NULL,
                conta_id                INTEGER NOT NULL,
                conta_fonte             TEXT NOT NULL,
                fitid                   TEXT NOT NULL,
                codigo_movimento        TEXT NOT NULL,
                sinal                   TEXT,
                data                    TEXT,
                valor                   TEXT,
                direita_contabil        TEXT,
                padrao_ofx_derivado     TEXT,
                conciliado              INTEGER NOT NULL DEFAULT 0,
                confianca               TEXT,
                justificativa           TEXT
            );
            """);

        // O grupo do bem na DIRPF só aceita imóvel ou móvel (a M150 acrescenta a participação).
        var esquema = conn.ExecuteScalar<string>("SELECT sql FROM sqlite_master WHERE type='table' AND name='bem'")!;
        var novo = "CREATE TABLE bem_nova " + esquema[esquema.IndexOf('(')..]
            .Replace("grupo_dirpf TEXT,", "grupo_dirpf TEXT CHECK (grupo_dirpf IN ('imovel','movel')),");
        var colunas = conn.Query<string>("SELECT name FROM pragma_table_info('bem')").ToList();
        ReconstrutorDeTabela.Reconstruir(conn, "bem", novo, "bem_nova", colunas);
    }
}
