namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M004 — Renda variável: ativo (catálogo de papéis), operação de compra/venda e provento. A operação pode
/// apontar, opcionalmente, a conta da corretora.
/// </summary>
public sealed class M004_RendaVariavel : IMigration
{
    /// <summary>
    /// Must be unique and below 9000, like every main-schema version.
    /// </summary>
    public int Version => 4;
    public string Name => "renda-variavel";

    /// <summary>
    /// Any failing statement propagates to the runner, which rolls back the whole migration.
    /// </summary>
    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The UNIQUE on ticker creates an automatic index whose sql is NULL. ReconstrutorDeTabela
        // does not capture such indexes, so a later rebuild of ativo has to repeat UNIQUE in its
        // new DDL. Quantities and amounts are TEXT, with custos and irrf_informado defaulting to
        // '0'.
        cmd.CommandText = """
            CREATE TABLE ativo (
                id        INTEGER PRIMARY KEY AUTOINCREMENT,
                ticker    TEXT NOT NULL UNIQUE,
                classe    TEXT NOT NULL CHECK (classe IN ('acao','fii','etf','bdr')),
                moeda     TEXT NOT NULL DEFAULT 'BRL',
                nome      TEXT,
                ativo     INTEGER NOT NULL DEFAULT 1,
                criado_em TEXT NOT NULL
            );

            CREATE TABLE operacao (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                ativo_id        INTEGER NOT NULL REFERENCES ativo(id) ON DELETE RESTRICT,
                conta_id        INTEGER REFERENCES conta(id) ON DELETE RESTRICT,   -- corretora (opcional)
                tipo            TEXT NOT NULL CHECK (tipo IN ('compra','venda')),
                data            TEXT NOT NULL,
                quantidade      TEXT NOT NULL,
                preco_unitario  TEXT NOT NULL,
                custos          TEXT NOT NULL DEFAULT '0',
                origem_id       INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
                criado_em       TEXT NOT NULL
            );
            CREATE INDEX ix_operacao_ativo_data ON operacao(ativo_id, data);
            CREATE INDEX ix_operacao_data       ON operacao(data);

            CREATE TABLE provento (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                ativo_id        INTEGER NOT NULL REFERENCES ativo(id) ON DELETE RESTRICT,
                tipo            TEXT NOT NULL CHECK (tipo IN ('dividendo','jcp','rendimento')),
                data            TEXT NOT NULL,
                valor_bruto     TEXT NOT NULL,
                irrf_informado  TEXT NOT NULL DEFAULT '0',   -- líquido-informado (opcional)
                origem_id       INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
                criado_em       TEXT NOT NULL
            );
            CREATE INDEX ix_provento_ativo_data ON provento(ativo_id, data);
            """;
        // One call executes all the statements in order.
        cmd.ExecuteNonQuery();
    }
}
