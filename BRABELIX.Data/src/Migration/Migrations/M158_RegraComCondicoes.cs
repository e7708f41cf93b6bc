using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M158: a regra de categoria deixa de ser só o texto da descrição — ganha as condições de operador, de conta e de valor,
/// e a ação deixa de ser só a categoria: sugere também a descrição e a etiqueta.
/// Base sem a tabela: ela é criada já no formato novo. Base com a tabela antiga: ela é recriada no formato novo e as regras
/// antigas são copiadas como regras simples.</summary>
public sealed class M158_RegraComCondicoes : IMigration
{
    public int Version => 158;
    public string Name => "regra-de-categoria-com-condicoes";

    public void Up(SqliteConnection conn)
    {
        // Set only when operador is absent. It tells a base without the table apart from one with
        // the old format.
        bool existe;
        using (var check = conn.CreateCommand())
        {
            // Having operador means the table is already in the new format, so there is nothing to
            // do.
            check.CommandText = "SELECT count(*) FROM pragma_table_info('regra_categoria') WHERE name='operador'";
            if ((long)check.ExecuteScalar() > 0)
                return;                                   // base que já nasceu com o formato da migração

            // The same command is reused with new text. sqlite_master tells whether the old table
            // exists at all.
            check.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='regra_categoria'";
            existe = (long)check.ExecuteScalar() > 0;
        }

        using var cmd = conn.CreateCommand();
        // New base: create regra_categoria and its indices directly. Old base: build
        // regra_categoria_m158, copy the rows, drop the old table, then rename; the indices come
        // only after the rename. Ddl has no IF NOT EXISTS, so a leftover regra_categoria_m158
        // makes the CREATE fail. Empty chave rows are skipped because CHECK (length(chave) > 0)
        // would reject them. Copied rules become simple ones: operador 'e', no account, no value
        // range, no nome or etiqueta. criado_em takes atualizado_em. ORDER BY gives new ids in
        // order of atualizado_em, then chave. The unique partial index is built after the copy, so
        // it needs each chave at most once among the copied rules. In the range, min and max are
        // both set or both NULL, with 0 ≤ min ≤ max numerically; "equal to 10" is stored as min 10
        // and max 10.
        cmd.CommandText = !existe
            ? Ddl("regra_categoria") + Indices
            : Ddl("regra_categoria_m158") + """

            INSERT INTO regra_categoria_m158 (chave, operador, conta_id, valor_min, valor_max, categoria_id, nome, etiqueta, vezes, atualizado_em, criado_em)
            SELECT chave, 'e', NULL, NULL, NULL, categoria_id, NULL, NULL, vezes, atualizado_em, atualizado_em
              FROM regra_categoria WHERE length(chave) > 0 ORDER BY atualizado_em, chave;
            DROP TABLE regra_categoria;
            ALTER TABLE regra_categoria_m158 RENAME TO regra_categoria;
            CREATE UNIQUE INDEX IF NOT EXISTS ux_regra_categoria_simples ON regra_categoria(chave)
                WHERE operador = 'e' AND conta_id IS NULL AND valor_min IS NULL AND valor_max IS NULL;
            CREATE INDEX IF NOT EXISTS ix_regra_categoria_chave ON regra_categoria(chave);
            """;
        // Runs every statement in the text in order.
        cmd.ExecuteNonQuery();
    }

    /// <summary>Os índices, separados do CREATE: na recriação a tabela nova precisa ser renomeada para o
    /// nome certo antes de criá-los.</summary>
    private const string Indices = """

        CREATE UNIQUE INDEX IF NOT EXISTS ux_regra_categoria_simples ON regra_categoria(chave)
            WHERE operador = 'e' AND conta_id IS NULL AND valor_min IS NULL AND valor_max IS NULL;
        CREATE INDEX IF NOT EXISTS ix_regra_categoria_chave ON regra_categoria(chave);
        """;

    /// <summary>DDL da regra de categoria no formato novo, com o nome de tabela dado.</summary>
    public static string Ddl(string tabela) => $"""

        CREATE TABLE {tabela} (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            chave         TEXT NOT NULL,                                                    -- o texto da condição de descrição, NORMALIZADO (RegraDeCategoriaRepository.Normalizar)
            operador      TEXT NOT NULL DEFAULT 'e' CHECK (operador IN ('e','comeca','contem')),   -- descrição é · começa com · contém
            conta_id      INTEGER NULL REFERENCES conta(id) ON DELETE CASCADE,               -- «conta é» (NULL = qualquer conta)
            valor_min     TEXT NULL,                                                        -- «valor entre» (o valor SEM sinal, texto invariante); igual a = min e max iguais
            valor_max     TEXT NULL,
            categoria_id  INTEGER NOT NULL REFERENCES categoria(id) ON DELETE CASCADE,       -- a ação principal: a categoria (como antes)
            nome          TEXT NULL,                                                        -- ação opcional: a descrição exibida passa a ser esta
            etiqueta      TEXT NULL,                                                        -- ação opcional: a etiqueta posta no lançamento
            vezes         INTEGER NOT NULL DEFAULT 1,
            atualizado_em TEXT NOT NULL,
            criado_em     TEXT NOT NULL,
            CHECK ((valor_min IS NULL) = (valor_max IS NULL)),
            CHECK (valor_min IS NULL OR (CAST(valor_min AS REAL) >= 0 AND CAST(valor_max AS REAL) >= CAST(valor_min AS REAL))),
            CHECK (length(chave) > 0)
        );
        """;
}
