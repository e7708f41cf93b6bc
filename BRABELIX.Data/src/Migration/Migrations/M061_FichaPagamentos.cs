/*
 * Creates the beneficiario table and links lancamento to it through a nullable beneficiario_id. It
 * also adds categoria.ficha_pagamento and fills it for a fixed set of category names.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A ficha Pagamentos da declaração — o beneficiário do pagamento vira cadastro próprio, ligado ao
/// lançamento, e a categoria indica em qual ficha de pagamento ela cai.
/// </summary>
public sealed class M061_FichaPagamentos : IMigration
{
    public int Version => 61;
    public string Name => "ficha-pagamentos-beneficiario";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Each backfill UPDATE matches the category name exactly as written, so 'PGBL' gets
        // 'previdencia', while a category with a different spelling or spacing stays NULL. The
        // ficha_pagamento IS NULL guard keeps any value already set; the column is new here, so
        // every row starts as NULL. The added columns are nullable with no default, so existing
        // lancamento and categoria rows need no values.
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS beneficiario (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                nome            TEXT NOT NULL,
                documento       TEXT,                   -- CPF ou CNPJ, validado na porta (⛔ no banco: a recusa fala)
                tipo            TEXT NOT NULL,          -- 'pf' | 'pj' — decide máscara, validação e códigos possíveis
                categoria_ficha TEXT,                   -- p/ saúde: a PROFISSÃO decide o código (medido af. 2026)
                criado_em       TEXT NOT NULL
            );
            ALTER TABLE lancamento ADD COLUMN beneficiario_id INTEGER NULL REFERENCES beneficiario(id);
            ALTER TABLE categoria  ADD COLUMN ficha_pagamento TEXT NULL;

            -- o backfill MEDIDO (Ajuda IRPF af. 2026 p.363/141 + Lei 9.250 art. 8º via DEF-2 §11.3):
            UPDATE categoria SET ficha_pagamento='saude'      WHERE ficha_pagamento IS NULL AND nome IN ('plano de saúde','médicos/dentista','psicólogo/terapias','exames');
            UPDATE categoria SET ficha_pagamento='instrucao'  WHERE ficha_pagamento IS NULL AND nome='escola/faculdade';
            UPDATE categoria SET ficha_pagamento='previdencia' WHERE ficha_pagamento IS NULL AND nome='PGBL';
            UPDATE categoria SET ficha_pagamento='pensao'     WHERE ficha_pagamento IS NULL AND nome='pensão alimentícia paga';
            UPDATE categoria SET ficha_pagamento='aluguel'    WHERE ficha_pagamento IS NULL AND nome='aluguel pago';
            """;
        cmd.ExecuteNonQuery();
    }
}
