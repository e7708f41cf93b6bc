using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M157: a entrada do empréstimo bancário recebido (V2-11-02-06).
/// Folha nova sob V2-11-02, não-consumo · Finanças: o dinheiro recebido do banco não é receita.
/// </summary>
public sealed class M157_EmprestimoRecebido : IMigration
{
    public int Version => 157;
    public string Name => "emprestimo-recebido-e-fatura";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The WHERE inserts nothing when V2-11-02-06 already exists or the parent V2-11-02 is
        // missing. This keeps reruns harmless and stops pai_id from being stored as NULL.
        cmd.CommandText = """
            INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo)
            SELECT 'empréstimo bancário recebido', (SELECT id FROM categoria WHERE codigo = 'V2-11-02'), 'nao_consumo', 1, datetime('now'), 'V2-11-02-06', 'Finanças', 1, 'fora_da_cesta', 'fora_da_cesta'
            WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-02-06') AND EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-02');
            """;
        cmd.ExecuteNonQuery();
    }
}
