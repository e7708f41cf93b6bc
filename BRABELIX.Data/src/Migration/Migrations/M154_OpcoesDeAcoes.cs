using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M154: opções de ações.
/// Duas tabelas: a série da opção e a operação que a movimenta; uma operação de exercício pode
/// apontar para a operação da ação que gerou (<c>operacao_acao_id</c>).</summary>
/// <remarks>Nada desta migração mexe em dado já existente — só cria as tabelas e os índices.</remarks>
public sealed class M154_OpcoesDeAcoes : IMigration
{
    public int Version => 154;
    public string Name => "opcoes-de-acoes";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Both tables and both indices are in one command text, which SqliteCommand runs statement
        // by statement. codigo is unique per series. An operation's tipo is limited to compra,
        // venda or exercicio. Where foreign keys are enforced, RESTRICT blocks deleting a series
        // or account that still has operations. Deleting the stock operation only nulls
        // operacao_acao_id. IF NOT EXISTS does not add columns to a table that already exists.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS opcao_serie (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo      TEXT NOT NULL UNIQUE,                         -- ITSAP139
    objeto      TEXT NOT NULL,                                -- ITSA4 (ou só a raiz ITSA, quando a nota ⛔ diz a espécie)
    tipo        TEXT NOT NULL CHECK (tipo IN ('call','put')),
    strike      TEXT,                                         -- o preço de exercício, quando a nota o traz
    vencimento  TEXT,                                         -- AAAA-MM-DD
    criado_em   TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS opcao_operacao (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    serie_id         INTEGER NOT NULL REFERENCES opcao_serie(id) ON DELETE RESTRICT,
    conta_id         INTEGER REFERENCES conta(id) ON DELETE RESTRICT,
    tipo             TEXT NOT NULL CHECK (tipo IN ('compra','venda','exercicio')),
    data             TEXT NOT NULL,
    quantidade       TEXT NOT NULL,
    premio           TEXT NOT NULL DEFAULT '0',               -- o prêmio unitário (no exercício, zero: o preço é o da ação)
    custos           TEXT NOT NULL DEFAULT '0',
    irrf             TEXT NOT NULL DEFAULT '0',
    origem_id        INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    operacao_acao_id INTEGER REFERENCES operacao(id) ON DELETE SET NULL,
    ajuste_premio    TEXT NOT NULL DEFAULT '0',
    criado_em        TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_opcao_operacao_serie_data ON opcao_operacao(serie_id, data);
CREATE INDEX IF NOT EXISTS ix_opcao_operacao_acao ON opcao_operacao(operacao_acao_id);";
        cmd.ExecuteNonQuery();
    }
}
