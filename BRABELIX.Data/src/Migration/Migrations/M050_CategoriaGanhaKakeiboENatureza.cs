/*
 * Adds two nullable columns to categoria, kakeibo and natureza_orcamento, fills them from the
 * prefix of each row's codigo, and then installs four triggers that keep each column inside its
 * fixed list of values. Up runs two commands in order. The first adds the columns and runs the
 * prefix UPDATEs, in which later and narrower prefixes overwrite earlier and broader ones. The
 * second creates the triggers. Rows whose codigo matches no prefix keep NULL, and the triggers let
 * NULL through.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 50 — a categoria ganha os <b>eixos do orçamento</b>: o
/// <b>KAKEIBO</b> (<c>sobrevivencia</c> / <c>opcional</c> / <c>cultura</c> / <c>extra</c> /
/// <c>fora_da_cesta</c>) e a <b>NATUREZA de orçamento</b> (<c>essencial</c> / <c>lazer</c> /
/// <c>compromisso</c> / <c>investimento</c> / <c>fora_da_cesta</c>).
/// <para>
/// Os dois eixos são independentes e nascem <b>NULL</b>; a carga inicial vai pelo prefixo
/// do código da árvore, primeiro os prefixos largos e depois os sub-caminhos que os
/// sobrescrevem.
/// </para>
/// <para>
/// Quatro triggers guardam o domínio de cada coluna no <c>INSERT</c> e no <c>UPDATE</c>.
/// </para>
/// </summary>
public sealed class M050_CategoriaGanhaKakeiboENatureza : IMigration
{
    public int Version => 50;
    public string Name => "categoria-ganha-kakeibo-e-natureza-orcamento";

    /// <summary>
    /// Worked example for codigo 'V2-11-02-05'. For kakeibo, 'V2-11-02%' sets extra, 'V2-11-05%'
    /// does not match, and 'V2-11-02-05%' then sets fora_da_cesta. For natureza, 'V2-11%' gives
    /// fora_da_cesta, 'V2-11-02%' changes it to compromisso, and 'V2-11-02-05%' sets it back to
    /// fora_da_cesta.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        // The scoped using disposes the seeding command before the trigger command is created.
        // Inside the batch, the two ALTERs have to come first because the UPDATEs write to the new
        // columns.
        using (var cmd = conn.CreateCommand())
        {
            // The last UPDATE that matches a row wins. A narrower prefix must therefore stay below
            // every broader prefix that contains it, or the broader one will overwrite it. Only
            // disjoint prefixes, such as 'V2-11-01%' and 'V2-11-04%', can be reordered freely. In
            // LIKE, '%' is the only wildcard these patterns use, and '-' is matched literally.
            cmd.CommandText =
            // ---------- 1. as duas colunas.
            "ALTER TABLE categoria ADD COLUMN kakeibo TEXT NULL;" +
            "ALTER TABLE categoria ADD COLUMN natureza_orcamento TEXT NULL;" +
            // ---------- 2. KAKEIBO: a base por prefixo da árvore.
            "UPDATE categoria SET kakeibo='sobrevivencia' WHERE codigo LIKE 'V2-01%';" +
            "UPDATE categoria SET kakeibo='sobrevivencia' WHERE codigo LIKE 'V2-02%';" +
            "UPDATE categoria SET kakeibo='sobrevivencia' WHERE codigo LIKE 'V2-03%';" +
            "UPDATE categoria SET kakeibo='sobrevivencia' WHERE codigo LIKE 'V2-04%';" +
            "UPDATE categoria SET kakeibo='cultura'       WHERE codigo LIKE 'V2-05%';" +
            "UPDATE categoria SET kakeibo='opcional'      WHERE codigo LIKE 'V2-06%';" +
            "UPDATE categoria SET kakeibo='opcional'      WHERE codigo LIKE 'V2-07%';" +
            "UPDATE categoria SET kakeibo='opcional'      WHERE codigo LIKE 'V2-08%';" +
            "UPDATE categoria SET kakeibo='extra'         WHERE codigo LIKE 'V2-09%';" +
            "UPDATE categoria SET kakeibo='extra'         WHERE codigo LIKE 'V2-12%';" +
            // ---------- 3. KAKEIBO: os sub-caminhos que sobrescrevem a base.
            "UPDATE categoria SET kakeibo='cultura'  WHERE codigo LIKE 'V2-06-02%';" +
            "UPDATE categoria SET kakeibo='opcional' WHERE codigo LIKE 'V2-04-03%';" +
            "UPDATE categoria SET kakeibo='extra'    WHERE codigo LIKE 'V2-01-05%';" +
            "UPDATE categoria SET kakeibo='sobrevivencia' WHERE codigo LIKE 'V2-09-01%';" +
            "UPDATE categoria SET kakeibo='sobrevivencia' WHERE codigo LIKE 'V2-11-01%';" +
            "UPDATE categoria SET kakeibo='extra'         WHERE codigo LIKE 'V2-11-02%';" +
            "UPDATE categoria SET kakeibo='sobrevivencia' WHERE codigo LIKE 'V2-11-03%';" +
            "UPDATE categoria SET kakeibo='fora_da_cesta' WHERE codigo LIKE 'V2-10%';" +
            "UPDATE categoria SET kakeibo='fora_da_cesta' WHERE codigo LIKE 'V2-11-04%';" +
            "UPDATE categoria SET kakeibo='fora_da_cesta' WHERE codigo LIKE 'V2-11-05%';" +
            "UPDATE categoria SET kakeibo='fora_da_cesta' WHERE codigo LIKE 'V2-11-02-03%';" +
            "UPDATE categoria SET kakeibo='fora_da_cesta' WHERE codigo LIKE 'V2-11-02-05%';" +
            "UPDATE categoria SET kakeibo='fora_da_cesta' WHERE codigo LIKE 'V2-01-01-03%';" +
            "UPDATE categoria SET kakeibo='fora_da_cesta' WHERE codigo LIKE 'V2-03-02-01%';" +
            "UPDATE categoria SET kakeibo='extra' WHERE codigo LIKE 'V2-11-02-02%';" +
            // ---------- 4. NATUREZA: a base por prefixo da árvore.
            "UPDATE categoria SET natureza_orcamento='essencial' WHERE codigo LIKE 'V2-01%';" +
            "UPDATE categoria SET natureza_orcamento='essencial' WHERE codigo LIKE 'V2-02%';" +
            "UPDATE categoria SET natureza_orcamento='essencial' WHERE codigo LIKE 'V2-03%';" +
            "UPDATE categoria SET natureza_orcamento='essencial' WHERE codigo LIKE 'V2-04%';" +
            "UPDATE categoria SET natureza_orcamento='essencial' WHERE codigo LIKE 'V2-05%';" +
            "UPDATE categoria SET natureza_orcamento='lazer'     WHERE codigo LIKE 'V2-06%';" +
            "UPDATE categoria SET natureza_orcamento='lazer'     WHERE codigo LIKE 'V2-07%';" +
            "UPDATE categoria SET natureza_orcamento='essencial' WHERE codigo LIKE 'V2-08%';" +
            "UPDATE categoria SET natureza_orcamento='essencial' WHERE codigo LIKE 'V2-09%';" +
            "UPDATE categoria SET natureza_orcamento='lazer'     WHERE codigo LIKE 'V2-12%';" +
            "UPDATE categoria SET natureza_orcamento='fora_da_cesta' WHERE codigo LIKE 'V2-10%';" +
            "UPDATE categoria SET natureza_orcamento='fora_da_cesta' WHERE codigo LIKE 'V2-11%';" +
            // ---------- 5. NATUREZA: os sub-caminhos que sobrescrevem a base.
            "UPDATE categoria SET natureza_orcamento='lazer' WHERE codigo LIKE 'V2-04-03%';" +
            "UPDATE categoria SET natureza_orcamento='lazer' WHERE codigo LIKE 'V2-09-03%';" +
            "UPDATE categoria SET natureza_orcamento='compromisso' WHERE codigo LIKE 'V2-11-02%';" +
            "UPDATE categoria SET natureza_orcamento='fora_da_cesta' WHERE codigo LIKE 'V2-11-02-02%';" +
            "UPDATE categoria SET natureza_orcamento='essencial' WHERE codigo LIKE 'V2-11-03%';" +
            "UPDATE categoria SET natureza_orcamento='investimento' WHERE codigo LIKE 'V2-11-04%';" +
            "UPDATE categoria SET natureza_orcamento='essencial' WHERE codigo LIKE 'V2-11-01%';" +
            "UPDATE categoria SET natureza_orcamento='fora_da_cesta' WHERE codigo LIKE 'V2-11-02-05%';";
            // Microsoft.Data.Sqlite executes every statement in CommandText in sequence, so this
            // single call adds the columns and runs all the seed UPDATEs. Every seeded value is
            // already in the list its trigger will accept.
            cmd.ExecuteNonQuery();
        }

        // ---------- 6. os triggers de domínio, no INSERT e no UPDATE.
        using var tr = conn.CreateCommand();
        // The triggers are created after the seeding, so they check only later INSERTs and UPDATEs
        // and never the rows already loaded. WHEN ... IS NOT NULL keeps NULL valid, meaning the
        // axis is not yet set. RAISE(ABORT) stops the statement with the given message. The update
        // triggers have no OF clause, so they fire on an update to any column of a row, not only
        // when kakeibo or natureza_orcamento changes. IF NOT EXISTS skips a trigger whose name is
        // already present.
        tr.CommandText =
            "\r\nCREATE TRIGGER IF NOT EXISTS tr_categoria_kakeibo_dominio_insert\r\n" +
            "BEFORE INSERT ON categoria\r\nFOR EACH ROW WHEN NEW.kakeibo IS NOT NULL\r\n" +
            " AND NEW.kakeibo NOT IN ('sobrevivencia','opcional','cultura','extra','fora_da_cesta')\r\n" +
            "BEGIN SELECT RAISE(ABORT, 'kakeibo: so sobrevivencia, opcional, cultura, extra ou fora_da_cesta'); END;\r\n" +
            "\r\nCREATE TRIGGER IF NOT EXISTS tr_categoria_kakeibo_dominio_update\r\n" +
            "BEFORE UPDATE ON categoria\r\nFOR EACH ROW WHEN NEW.kakeibo IS NOT NULL\r\n" +
            " AND NEW.kakeibo NOT IN ('sobrevivencia','opcional','cultura','extra','fora_da_cesta')\r\n" +
            "BEGIN SELECT RAISE(ABORT, 'kakeibo: so sobrevivencia, opcional, cultura, extra ou fora_da_cesta'); END;\r\n" +
            "\r\nCREATE TRIGGER IF NOT EXISTS tr_categoria_natureza_orc_dominio_insert\r\n" +
            "BEFORE INSERT ON categoria\r\nFOR EACH ROW WHEN NEW.natureza_orcamento IS NOT NULL\r\n" +
            " AND NEW.natureza_orcamento NOT IN ('essencial','lazer','compromisso','investimento','fora_da_cesta')\r\n" +
            "BEGIN SELECT RAISE(ABORT, 'natureza_orcamento: so essencial, lazer, compromisso, investimento ou fora_da_cesta'); END;\r\n" +
            "\r\nCREATE TRIGGER IF NOT EXISTS tr_categoria_natureza_orc_dominio_update\r\n" +
            "BEFORE UPDATE ON categoria\r\nFOR EACH ROW WHEN NEW.natureza_orcamento IS NOT NULL\r\n" +
            " AND NEW.natureza_orcamento NOT IN ('essencial','lazer','compromisso','investimento','fora_da_cesta')\r\n" +
            "BEGIN SELECT RAISE(ABORT, 'natureza_orcamento: so essencial, lazer, compromisso, investimento ou fora_da_cesta'); END;";
        // A single call creates all four triggers. If the INSERT or UPDATE check on either column
        // later fails, the offending statement is aborted.
        tr.ExecuteNonQuery();
    }
}
