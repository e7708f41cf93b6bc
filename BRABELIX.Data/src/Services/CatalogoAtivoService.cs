using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Um papel do catálogo, como a tela o recebe da fonte da verdade.</summary>
public sealed record AtivoDoCatalogo(
    string Ticker, string Classe, string Tipo,
    string? Segmento, string? Setor, string Nome, string? Cnpj)
{
    /// <summary>O setor do papel, ou o traço do que a B3 não classifica.</summary>
    public string SetorOuTraco => string.IsNullOrWhiteSpace(Setor) ? "—" : Setor!;
}

/// <summary>O catálogo de ativos (docs/04-catalogo-de-ativos.md).
/// O único lugar que escreve nele é o importador do CSV embutido;
/// a tela só lê.</summary>
public sealed class CatalogoAtivoService(SqliteConnection conn)
{
    /// <summary>
    /// The aliases match the record's parameter names so that Dapper can map each row to the
    /// positional constructor.
    /// </summary>
    private const string Cols =
        "ticker AS Ticker, classe AS Classe, tipo AS Tipo, " +
        "segmento AS Segmento, setor AS Setor, nome AS Nome, cnpj AS Cnpj";

    /// <summary>Quantos papéis vigentes o catálogo tem (o estado do
    /// campo de busca antes de a pessoa digitar).</summary>
    public int Tamanho() => conn.ExecuteScalar<int>(
        "SELECT COUNT(*) FROM catalogo_ativo WHERE vigencia_fim IS NULL");

    /// <summary>Até `limite` papéis cujo ticker ou razão social contém
    /// o `termo` (sem caixa). Prefixo de ticker aparece
    /// antes do resto, que também é ordenado por ticker.</summary>
    public IReadOnlyList<AtivoDoCatalogo> Buscar(string termo, int limite = 20)
    {
        var t = (termo ?? "").Trim();
        // A blank term returns nothing. Without this check the pattern would be "%%" and every
        // current asset would match.
        if (t.Length == 0) return Array.Empty<AtivoDoCatalogo>();
        // The ticker is matched only as an upper-cased prefix, so "pe" becomes "PE%". The name is
        // matched anywhere as "%pe%". Prefix hits sort first, then all results sort by ticker.
        var maiusculo = t.ToUpperInvariant();
        // O ticker entra em maiúsculas.
        return conn.Query<AtivoDoCatalogo>(
            $"SELECT {Cols} FROM catalogo_ativo WHERE vigencia_fim IS NULL " +
            "  AND (ticker LIKE @pref OR nome LIKE @meio COLLATE NOCASE) " +
            "ORDER BY CASE WHEN ticker LIKE @pref THEN 0 ELSE 1 END, ticker " +
            "LIMIT @limite",
            new { pref = maiusculo + "%", meio = "%" + t + "%", limite }).AsList();
    }

    /// <summary>O papel de um ticker, ou nulo se o catálogo não o tem.</summary>
    public AtivoDoCatalogo? Obter(string ticker)
    {
        // The ticker is normalised the same way as in Buscar, so " petr4 " looks up PETR4. Unlike
        // Tamanho and Buscar, this query has no vigencia_fim filter.
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        return conn.QuerySingleOrDefault<AtivoDoCatalogo?>(
            $"SELECT {Cols} FROM catalogo_ativo WHERE ticker = @t", new { t });
    }

    /// <summary>O parâmetro de consulta de um papel numa fonte de preços,
    /// ou nulo: cstmShareId do TD, código de negociação do MF, CNPJ dos
    /// FIIs. Fonte desconhecida não acusa na consulta.</summary>
    public string? IdentificadorNaFonte(string ticker, string fonte) =>
        conn.QuerySingleOrDefault<string?>(
            "SELECT identificador FROM catalogo_ativo_fonte WHERE ticker=@t AND fonte=@f",
            new { t = (ticker ?? "").Trim().ToUpperInvariant(), f = fonte });
}
