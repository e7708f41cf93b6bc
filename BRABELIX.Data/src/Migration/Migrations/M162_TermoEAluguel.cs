using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M162: o mercado a termo e o aluguel de ações.
/// O contrato a termo guarda o lado, a quantidade, o preço a termo, as datas de contratação e de liquidação
/// e o preço à vista; o contrato de aluguel guarda o lado (doador ou tomador), o período, a taxa,
/// a remuneração bruta, o IR na fonte e os custos. A operação ganha o vínculo com o contrato de aluguel.
/// </summary>
public sealed class M162_TermoEAluguel : IMigration
{
    public int Version => 162;
    public string Name => "termo-e-aluguel";

    public void Up(SqliteConnection conn)
    {
        // The scoped using disposes this command before the column check below opens its own.
        using (var cmd = conn.CreateCommand())
        {
            // The date checks compare TEXT, so they follow date order only when both dates use the
            // same zero-padded year-month-day form, e.g. '2026-03-10' >= '2026-02-28'; preco_vista
            // and data_fim may be NULL, but a preco_vista that is given must be positive.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS termo_contrato (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    ativo_id          INTEGER NOT NULL REFERENCES ativo(id) ON DELETE RESTRICT,
    conta_id          INTEGER REFERENCES conta(id) ON DELETE RESTRICT,
    lado             TEXT NOT NULL,                          -- comprador, vendedor_coberto, vendedor_descoberto
    quantidade        TEXT NOT NULL,
    preco_termo       TEXT NOT NULL,
    data_contratacao  TEXT NOT NULL,
    data_liquidacao   TEXT NOT NULL,
    preco_vista       TEXT,                                   -- a venda à vista do comprador na liquidação, ou a compra à vista do vendedor descoberto
    custos            TEXT NOT NULL DEFAULT '0',
    irrf              TEXT NOT NULL DEFAULT '0',
    conjugada         INTEGER NOT NULL DEFAULT 0,             -- IN 1.585, art. 47, I: renda fixa, fora da renda variável
    operacao_id       INTEGER REFERENCES operacao(id) ON DELETE SET NULL,
    origem_id         INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em         TEXT NOT NULL,
    CHECK (lado IN ('comprador','vendedor_coberto','vendedor_descoberto')),
    CHECK (conjugada IN (0,1)),
    CHECK (CAST(quantidade AS REAL) > 0 AND CAST(preco_termo AS REAL) > 0),
    CHECK (preco_vista IS NULL OR CAST(preco_vista AS REAL) > 0),
    CHECK (CAST(custos AS REAL) >= 0 AND CAST(irrf AS REAL) >= 0),
    CHECK (data_liquidacao >= data_contratacao)
);
CREATE INDEX IF NOT EXISTS ix_termo_contrato_ativo ON termo_contrato(ativo_id, data_liquidacao);
CREATE INDEX IF NOT EXISTS ix_termo_contrato_conta ON termo_contrato(conta_id);

CREATE TABLE IF NOT EXISTS aluguel_contrato (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    ativo_id           INTEGER NOT NULL REFERENCES ativo(id) ON DELETE RESTRICT,
    conta_id           INTEGER REFERENCES conta(id) ON DELETE RESTRICT,
    lado              TEXT NOT NULL,                         -- doador, tomador
    quantidade         TEXT NOT NULL,
    data_inicio        TEXT NOT NULL,
    data_fim           TEXT,                                  -- a devolução (nula enquanto o contrato segue)
    taxa               TEXT NOT NULL DEFAULT '0',             -- o que o tomador pagou de taxa, em reais (CL-07: não é custo)
    remuneracao_bruta  TEXT NOT NULL DEFAULT '0',             -- o doador, pelo informe
    ir_fonte           TEXT NOT NULL DEFAULT '0',             -- o doador, retido pela B3 (IN 1.585, art. 73, § 3º)
    custos             TEXT NOT NULL DEFAULT '0',             -- os emolumentos do empréstimo pagos pelo tomador (art. 76, parágrafo único)
    origem_id          INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em          TEXT NOT NULL,
    CHECK (lado IN ('doador','tomador')),
    CHECK (CAST(quantidade AS REAL) > 0),
    CHECK (CAST(taxa AS REAL) >= 0 AND CAST(remuneracao_bruta AS REAL) >= 0 AND CAST(ir_fonte AS REAL) >= 0 AND CAST(custos AS REAL) >= 0),
    CHECK (data_fim IS NULL OR data_fim >= data_inicio)
);
CREATE INDEX IF NOT EXISTS ix_aluguel_contrato_ativo ON aluguel_contrato(ativo_id);
CREATE INDEX IF NOT EXISTS ix_aluguel_contrato_conta ON aluguel_contrato(conta_id);";
            cmd.ExecuteNonQuery();
        }

        // jaTinha records whether operacao already has aluguel_id, so a second run of Up skips the
        // ALTER instead of failing on it.
        bool jaTinha;
        using (var chk = conn.CreateCommand())
        {
            // The column name is bound as the $n parameter instead of being written into the SQL
            // text.
            chk.CommandText = "SELECT COUNT(*) FROM pragma_table_info('operacao') WHERE name=$n";
            chk.Parameters.AddWithValue("$n", "aluguel_id");
            // Convert.ToInt64 turns the boxed value from ExecuteScalar into a number before
            // comparing it with zero.
            jaTinha = Convert.ToInt64(chk.ExecuteScalar()) > 0;
        }

        using var cmd2 = conn.CreateCommand();
        // With jaTinha false, the ALTER comes first, joined to the index by ";\n", so one call
        // adds the column and then indexes it; with jaTinha true, only the CREATE INDEX runs, so a
        // base that had the column but not the index still gains the index.
        cmd2.CommandText = (jaTinha ? "" :
            "ALTER TABLE operacao ADD COLUMN aluguel_id INTEGER REFERENCES aluguel_contrato(id) ON DELETE SET NULL;\n") +
            "CREATE INDEX IF NOT EXISTS ix_operacao_aluguel ON operacao(aluguel_id) WHERE aluguel_id IS NOT NULL;";
        cmd2.ExecuteNonQuery();
    }
}
