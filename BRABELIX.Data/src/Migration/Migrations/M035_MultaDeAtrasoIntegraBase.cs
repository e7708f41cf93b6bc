using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// C60 — multa de atraso de condomínio integra a BASE do carnê-leão.
/// </summary>
/// <remarks>
/// ⛔ <b>NÃO reedita a M015</b> — uma migration aplicada não se reescreve; um <c>IMigration</c>
/// novo leva o <c>tratamento</c> às bases já migradas.
/// </remarks>
public sealed class M035_MultaDeAtrasoIntegraBase : IMigration
{
    public int Version => 35;

    public string Name => "c60-multa-de-atraso-integra-a-base-rir-41-p2";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // This overwrites whatever tratamento the category had before. A base without code
        // V2-15-01-02 updates zero rows and raises no error.
        cmd.CommandText = "UPDATE categoria SET tratamento = 'carne_leao' "
                          + "WHERE codigo = 'V2-15-01-02';";
        cmd.ExecuteNonQuery();
    }
}
