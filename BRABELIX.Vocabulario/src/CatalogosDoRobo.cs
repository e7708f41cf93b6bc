namespace BRABELIX.Vocabulario;

/// <summary>
/// Um catálogo que o servidor ESPELHA DOS DADOS (o robô lê do banco público e publica na API);
/// o aplicativo o pede como consumidor.
/// </summary>
public sealed record CatalogoEspelhado(
    string Nome, string Rota, string Tabela, string TabelaDoUsuario, string ChaveColuna, string Serie);

/// <summary>
/// Os catálogos espelhados do robô — UM cadastro que alimenta a ROTA do servidor, o CONSUMO do
/// aplicativo e a VERIFICAÇÃO do cofre.
/// </summary>
public static class CatalogosDoRobo
{
    /// <summary>
    /// The catalogue lookup name; Por compares it case-insensitively.
    /// </summary>
    public const string Ativos = "ativos";
    public const string Fundos = "fundos";

    /// <summary>
    /// Every declared Rota starts with this prefix.
    /// </summary>
    public const string PrefixoRota = "/v1/catalogo/";

    /// <summary>
    /// Returns null for an unknown name; callers must handle that.
    /// </summary>
    public static CatalogoEspelhado? Por(string nome) =>
        Todos.FirstOrDefault(c => string.Equals(c.Nome, nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The route match is ordinal and case-sensitive, unlike Por, so "/V1/catalogo/ativos" is
    /// rejected.
    /// </summary>
    public static bool RotaDeclarada(string rota) => Todos.Any(c => string.Equals(c.Rota, rota, StringComparison.Ordinal));

    /// <summary>
    /// Each entry drives the server route, the app consumer and the vault check together, so
    /// changing a field here affects all three.
    /// </summary>
    public static readonly IReadOnlyList<CatalogoEspelhado> Todos =
    [
        new(Ativos, "/v1/catalogo/ativos", "catalogo_ativo", "ativo", "ticker", "CATALOGO_ATIVOS"),
        new(Fundos, "/v1/catalogo/fundos", "catalogo_fundo", "aplicacao_financeira", "cnpj", "CATALOGO_FUNDOS"),
    ];
}
