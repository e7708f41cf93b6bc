using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// As cercas de domínio da categoria: o <c>tratamento</c> só aceita o vocabulário que o programa
/// escreve (<see cref="M084_CercasAtualizadas.VocabularioNaEscrita"/>) ou NULL, no INSERT e no
/// UPDATE. A rotina é chamada pela M084 sobre o esquema atual; não é uma migration à parte.
/// </summary>
public static class M068_CercasDeDominio
{
    /// <summary>Apaga e cria de novo os triggers da cerca, com a lista de hoje.</summary>
    public static void RecriarCercas(SqliteConnection conn)
    {
        var lista = string.Join(",", M084_CercasAtualizadas.VocabularioNaEscrita.Select(t => $"'{t}'"));
        string Cerca(string nome, string quando) =>
            $"DROP TRIGGER IF EXISTS {nome};\n" +
            $"CREATE TRIGGER {nome}\nBEFORE {quando} ON categoria\n" +
            $"FOR EACH ROW WHEN NEW.tratamento IS NOT NULL AND NEW.tratamento NOT IN ({lista})\n" +
            "BEGIN SELECT RAISE(ABORT, 'tratamento: fora do vocabulario do programa'); END;\n";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = Cerca("tr_categoria_tratamento_dominio_insert", "INSERT")
            + Cerca("tr_categoria_tratamento_dominio_update", "UPDATE OF tratamento");
        cmd.ExecuteNonQuery();
    }
}
