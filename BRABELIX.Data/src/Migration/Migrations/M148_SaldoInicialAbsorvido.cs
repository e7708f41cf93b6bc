using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O saldo inicial absorvido por outro lançamento: qual lançamento, a âncora a que ficou preso e o valor.
/// </summary>
public sealed class M148_SaldoInicialAbsorvido : IMigration
{
    /// <summary>A versão.</summary>
    public int Version => 148;

    /// <summary>O nome.</summary>
    public string Name => "saldo-inicial-absorvido";

    /// <summary>
    /// O que a migração faz.
    /// </summary>
    /// <param name="conn">A ligação aberta.</param>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // lancamento_id as primary key allows one absorbed balance per entry. No foreign keys are
        // declared, so deleting an entry or anchor leaves its row here.
        cmd.CommandText =
            """
            CREATE TABLE IF NOT EXISTS saldo_inicial_absorvido (lancamento_id INTEGER PRIMARY KEY, ancora_id INTEGER NOT NULL, valor TEXT NOT NULL, criado_em TEXT NOT NULL);
            """;
        cmd.ExecuteNonQuery();
    }
}
