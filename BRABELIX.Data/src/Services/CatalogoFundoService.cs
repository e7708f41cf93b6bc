using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Um fundo do catálogo, como a tela o recebe da fonte da verdade.</summary>
public sealed record FundoDoCatalogo(
    string Cnpj, string Subclasse, string Nome, string? SubclasseNome, string Classificacao);

/// <summary>O catálogo de fundos (docs/04-catalogo-de-ativos.md):
/// CNPJ, subclasse CVM e classificação CVM. O único lugar que escreve
/// nele é o importador da mídia CVM; a tela só lê.</summary>
public sealed class CatalogoFundoService(SqliteConnection conn)
{
    /// <summary>Até `teto` fundos vigentes cujo CNPJ ou nome contém o
    /// `termo` (sem caixa). Em branco, lista do começo.</summary>
    public IReadOnlyList<FundoDoCatalogo> Buscar(string termo, int teto = 40)
    {
        // A blank term makes @t = '' true, so the first `teto` funds by name are listed. The term
        // is not upper-cased or reformatted, so a CNPJ matches only as written.
        var t = (termo ?? "").Trim();
        return conn.Query<FundoDoCatalogo>(
            "SELECT cnpj AS Cnpj, subclasse AS Subclasse, nome AS Nome, " +
            "subclasse_nome AS SubclasseNome, classificacao AS Classificacao " +
            "FROM catalogo_fundo WHERE vigencia_fim IS NULL " +
            "AND (@t = '' OR nome LIKE @like OR cnpj LIKE @like) " +
            "ORDER BY nome, cnpj, subclasse LIMIT @teto",
            new { t, like = "%" + t + "%", teto }).AsList();
    }

    /// <summary>Quantos fundos estão vigentes no catálogo.</summary>
    public int Vigentes() => conn.ExecuteScalar<int>(
        "SELECT COUNT(*) FROM catalogo_fundo WHERE vigencia_fim IS NULL");
}
