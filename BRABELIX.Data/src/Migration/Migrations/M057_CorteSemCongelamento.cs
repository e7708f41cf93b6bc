using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// U145 — a edição do passado volta a apurar de novo; o congelamento sai.
/// A M052 criou os dois gatilhos que IMPEDIAM reapurar — esta migration os remove.
/// </summary>
public sealed class M057_CorteSemCongelamento : IMigration
{
    public int Version => 57;
    public string Name => "corte-sem-congelamento";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // IF EXISTS lets the script pass on a base that no longer has the triggers. Once they are
        // gone, past apuracao rows can be rewritten and deleted again.
        cmd.CommandText = """

            DROP TRIGGER IF EXISTS tr_apuracao_de_entregue_nao_reescreve;
            DROP TRIGGER IF EXISTS tr_apuracao_de_entregue_nao_apaga;

            """;
        cmd.ExecuteNonQuery();
    }
}
