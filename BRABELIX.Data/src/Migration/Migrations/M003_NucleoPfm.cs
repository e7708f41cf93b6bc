/*
 * Creates the core personal-finance schema with one multi-statement command: the tables conta,
 * categoria, origem_import, transferencia and lancamento, plus their indexes. The tables are
 * created in the order of their references, with conta, categoria and origem_import before the two
 * tables that point to them. The migration runs inside the runner's transaction and adds only new
 * tables, so it keeps the default PrecisaFkDesligada of false.
 */
namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M003 — Núcleo PFM: conta, categoria, transferência, lançamento e origem de importação.
///
/// O <c>valor</c> da transferência é positivo; o do lançamento é assinado (entrada + / saída -).
/// Conta e categoria saem de cena por inativação (coluna <c>ativa</c>); as chaves estrangeiras usam
/// <c>ON DELETE RESTRICT</c> — cascata proibida.
/// </summary>
public sealed class M003_NucleoPfm : IMigration
{
    /// <summary>
    /// Version must stay unique, because discovery throws on a repeated version. It must also stay
    /// below 9000 to count as a main-schema migration.
    /// </summary>
    public int Version => 3;
    /// <summary>
    /// Stored in the name column of __schema_migrations when the runner records this migration.
    /// </summary>
    public string Name => "nucleo-pfm";

    /// <summary>
    /// There is no transaction or error handling here. A failing statement raises its exception to
    /// the runner, which rolls back every table created so far along with the version record.
    /// </summary>
    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // In SQLite, NULLs in a UNIQUE constraint count as distinct. Two top-level categories
        // named 'Casa' with natureza 'despesa' and pai_id NULL therefore both pass UNIQUE (nome,
        // pai_id, natureza).
        cmd.CommandText = """
            CREATE TABLE conta (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                nome         TEXT NOT NULL,
                tipo         TEXT NOT NULL CHECK (tipo IN ('corrente','poupanca','cartao','corretora','dinheiro','outra')),
                moeda        TEXT NOT NULL DEFAULT 'BRL',
                instituicao  TEXT,
                ativa        INTEGER NOT NULL DEFAULT 1,
                criado_em    TEXT NOT NULL
            );
            CREATE INDEX ix_conta_tipo ON conta(tipo);

            CREATE TABLE categoria (
                id        INTEGER PRIMARY KEY AUTOINCREMENT,
                nome      TEXT NOT NULL,
                pai_id    INTEGER REFERENCES categoria(id) ON DELETE RESTRICT,
                natureza  TEXT NOT NULL CHECK (natureza IN ('receita','despesa')),
                ativa     INTEGER NOT NULL DEFAULT 1,
                criado_em TEXT NOT NULL,
                UNIQUE (nome, pai_id, natureza)
            );

            CREATE TABLE origem_import (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                tipo          TEXT NOT NULL CHECK (tipo IN ('ofx','nota','lote-manual')),
                arquivo_nome  TEXT,
                arquivo_hash  TEXT,
                layout        TEXT,
                importado_em  TEXT NOT NULL
            );

            CREATE TABLE transferencia (
                id                INTEGER PRIMARY KEY AUTOINCREMENT,
                data              TEXT NOT NULL,
                valor             TEXT NOT NULL,                 -- POSITIVO; o sinal nasce nas 2 pernas
                conta_origem_id   INTEGER NOT NULL REFERENCES conta(id) ON DELETE RESTRICT,
                conta_destino_id  INTEGER NOT NULL REFERENCES conta(id) ON DELETE RESTRICT,
                descricao         TEXT,
                criado_em         TEXT NOT NULL
            );

            CREATE TABLE lancamento (
                id               INTEGER PRIMARY KEY AUTOINCREMENT,
                conta_id         INTEGER NOT NULL REFERENCES conta(id) ON DELETE RESTRICT,
                data             TEXT NOT NULL,
                valor            TEXT NOT NULL,                  -- ASSINADO: entrada + / saída -
                categoria_id     INTEGER REFERENCES categoria(id) ON DELETE RESTRICT,
                descricao        TEXT,
                transferencia_id INTEGER REFERENCES transferencia(id) ON DELETE RESTRICT,
                origem_id        INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
                criado_em        TEXT NOT NULL
            );
            CREATE INDEX ix_lancamento_conta_data ON lancamento(conta_id, data);
            CREATE INDEX ix_lancamento_categoria  ON lancamento(categoria_id);
            CREATE INDEX ix_lancamento_data       ON lancamento(data);
            """;
        // Runs every statement in the text in order. The first error stops execution and
        // propagates.
        cmd.ExecuteNonQuery();
    }
}
