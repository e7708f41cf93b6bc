using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Entregar uma declaração NÃO é trancar.
/// <para>Uma declaração entregue segue podendo receber correção; o gatilho que impedia editá-la
/// sai.</para>
/// </summary>
public sealed class M062_EntregarAposentado : IMigration
{
    public int Version => 62;
    public string Name => "entregar-aposentado";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // IF EXISTS lets bases without the trigger pass. After this, a delivered declaration takes
        // updates like any other.
        cmd.CommandText = "DROP TRIGGER IF EXISTS tr_declaracao_mao_unica;";
        cmd.ExecuteNonQuery();
    }
}
