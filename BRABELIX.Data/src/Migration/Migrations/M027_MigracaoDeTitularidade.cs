namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>M027 — a conta PODE ENCERRAR, e depois da data ninguém lança nela</b> (v52 §11 V3, fixado).
/// </summary>
/// <remarks>
/// <para><b>O que esta migração NÃO entrega, e por quê isso está no nome dela.</b> Ela prepara o banco
/// para a MIGRAÇÃO DE TITULARIDADE, e sozinha não migra nada. A migração é de pertencimento e preserva o
/// HISTÓRICO; por isso esta migração não tem rebuild.</para>
/// <para>ESCOPO DESTA MIGRAÇÃO — apenas o que o banco precisa conhecer:</para>
/// <list type="bullet">
/// <item>a conta PODE encerrar (<c>encerrada_em</c>), <b>numa data</b>;</item>
/// <item>a conta guarda de onde veio (<c>sucede_conta_id</c>), para a substituição não virar dois
/// destinos órfãos e divergentes;</item>
/// <item><b>depois da data, ninguém lança</b>. Aqui a trava mora no BANCO, e não na tela: se morasse só
/// na tela, o import e a restauração passariam por cima — e o furo apareceria no imposto, meses depois.</item>
/// </list>
/// </remarks>
public sealed class M027_MigracaoDeTitularidade : IMigration
{
    public int Version => 27;
    public string Name => "conta-encerra-numa-data-e-depois-dela-ninguem-lanca";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // The ALTERs have no existence guard, so this runs once per database; only the index and
        // triggers use IF NOT EXISTS.
        using var cmd = conn.CreateCommand();
        // Both triggers compare NEW.data > encerrada_em as text, strictly. For a conta closed on
        // day D, an entry dated D still passes and one dated D plus one aborts. That holds only
        // when both columns use the same zero-padded date form. The UPDATE trigger fires only when
        // data or conta_id is named in the SET, and it checks the target conta, so moving an entry
        // into a closed conta after its date is also refused.
        cmd.CommandText =
            // ═══ 1 · A CONTA PODE ENCERRAR ═════════════════════════════════════════════════════════════
            // 🔑 NULL = conta viva. O encerramento é o EVENTO, e evento se registra quando acontece.
            // ⚠️ É diferente de `ativa`: arquivar é uma escolha de exibição (some das listas); ENCERRAR é
            //    um fato datado, e ele tem consequência sobre o que pode ser escrito.
            "ALTER TABLE conta ADD COLUMN encerrada_em TEXT NULL;\n"

            // 🔑 A CORRENTE: a conta nova sabe de onde veio, e a antiga sabe para onde foi.
            // ⚠️ Sem isto a migração viraria duas contas soltas com nomes parecidos — e daqui a um ano
            //    ninguém saberia dizer se foram a mesma coisa ou duas contas diferentes.
            + "ALTER TABLE conta ADD COLUMN sucede_conta_id INTEGER NULL REFERENCES conta(id) ON DELETE RESTRICT;\n"
            + "\n"
            + "CREATE INDEX IF NOT EXISTS ix_conta_sucede ON conta(sucede_conta_id);\n"

            // ═══ 2 · DEPOIS DA DATA, NINGUÉM LANÇA ═════════════════════════════════════════════════════
            // 🔴 A trava mora no BANCO, e não na tela: se vivesse só na tela, import, restauração e script
            //    passariam por cima — e o furo só apareceria no imposto, meses depois.
            // ⚠️ E ela NÃO impede lançar ANTES da data: aquele histórico é do dono antigo, e corrigir o
            //    passado dele é diferente de reescrever o que já foi declarado.
            + "CREATE TRIGGER IF NOT EXISTS trg_lanc_conta_encerrada\n"
            + "BEFORE INSERT ON lancamento\n"
            + "FOR EACH ROW\n"
            + "WHEN EXISTS (\n"
            + "    SELECT 1 FROM conta c\n"
            + "     WHERE c.id = NEW.conta_id\n"
            + "       AND c.encerrada_em IS NOT NULL\n"
            + "       AND NEW.data > c.encerrada_em\n"
            + ")\n"
            + "BEGIN\n"
            + "    SELECT RAISE(ABORT, 'conta encerrada nesta data: lance na conta sucessora');\n"
            + "END;\n"
            + "\n"

            // ⚠️ E o UPDATE também: mover um lançamento para depois do encerramento é a mesma coisa por
            //    outro caminho. 🔑 A porta dos fundos de toda trava de INSERT é o UPDATE.
            + "CREATE TRIGGER IF NOT EXISTS trg_lanc_conta_encerrada_update\n"
            + "BEFORE UPDATE OF data, conta_id ON lancamento\n"
            + "FOR EACH ROW\n"
            + "WHEN EXISTS (\n"
            + "    SELECT 1 FROM conta c\n"
            + "     WHERE c.id = NEW.conta_id\n"
            + "       AND c.encerrada_em IS NOT NULL\n"
            + "       AND NEW.data > c.encerrada_em\n"
            + ")\n"
            + "BEGIN\n"
            + "    SELECT RAISE(ABORT, 'conta encerrada nesta data: lance na conta sucessora');\n"
            + "END;";
        // RAISE(ABORT) backs out only the offending statement and leaves an enclosing transaction
        // open.
        cmd.ExecuteNonQuery();
    }
}
