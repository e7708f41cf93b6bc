using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A categoria «dividendos» passa a se chamar «Dividendos/distribuição de lucros».
/// Só a renomeia se ainda tiver o nome antigo.
/// </summary>
public sealed class M170_DividendosEDistribuicaoDeLucros : IMigration
{
    public const string Codigo = "V2-15-02-01";
    public const string NomeAntigo = "dividendos";
    public const string NomeNovo = "Dividendos/distribuição de lucros";

    public int Version => 170;
    public string Name => "dividendos-e-distribuicao-de-lucros";

    /// <summary>
    /// Matches both the code and the old name, so a category the person has already renamed is left
    /// as it is.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE categoria SET nome=@novo WHERE codigo=@codigo AND nome=@antigo;";
        cmd.Parameters.AddWithValue("@novo", NomeNovo);
        cmd.Parameters.AddWithValue("@codigo", Codigo);
        cmd.Parameters.AddWithValue("@antigo", NomeAntigo);
        cmd.ExecuteNonQuery();
    }
}
