namespace BRABELIX.Vocabulario;

/// <summary>
/// As séries que o robô espelha dos dados públicos: os códigos das fontes (SGS do Banco Central,
/// SIDRA do IBGE) e a árvore de códigos do IPCA (grupo, subgrupo, item, subitem).
/// </summary>
public static class SeriesDoRobo
{
    /// <summary>Os nove grupos do IPCA, na ordem do número do grupo (1 a 9).</summary>
    private static readonly string[] GruposDoIpca =
    [
        "alimentacao_e_bebidas", "habitacao", "artigos_de_residencia", "vestuario", "transportes",
        "saude_e_cuidados_pessoais", "despesas_pessoais", "educacao", "comunicacao",
    ];

    /// <summary>Variação mensal de cada índice no SGS do Banco Central. O INCC-10 não está lá.</summary>
    private static readonly Dictionary<string, int> Sgs = new(StringComparer.Ordinal)
    {
        ["ipca"] = 433,
        ["incc_di"] = 192,
        ["incc_m"] = 7456,
    };

    /// <summary>Os grupos do IPCA na classificação 315 da tabela 7060 do SIDRA.</summary>
    private static readonly int[] SidraDoGrupo = [7170, 7445, 7486, 7558, 7625, 7660, 7712, 7766, 7786];

    /// <summary>As séries espelhadas que o aplicativo pede.</summary>
    public static readonly IReadOnlyList<SerieEspelhada> Todas =
    [
        new("indices", "/v1/serie/indices",
            ["serie_indice", "serie_ipca_grupo", "serie_ipca_item"],
            "SERIE_INDICES",
            ["ipca", "incc_m", "incc_di", "incc_10"]),
    ];

    /// <summary>A série de nome <paramref name="nome"/>; um nome que não é de série espelhada é erro de programa.</summary>
    public static SerieEspelhada Por(string nome) =>
        Todas.FirstOrDefault(s => string.Equals(s.Nome, nome, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"«{nome}» não é uma série espelhada do robô.", nameof(nome));

    /// <summary>O código SGS do índice; null quando o índice não vem do SGS.</summary>
    public static int? CodigoSgs(string indice) => Sgs.TryGetValue(indice, out var c) ? c : null;

    /// <summary>O código SIDRA do grupo do IPCA; null quando não é um dos nove grupos.</summary>
    public static int? CodigoSidra(string grupo) =>
        Array.IndexOf(GruposDoIpca, grupo) is var i and >= 0 ? SidraDoGrupo[i] : null;

    /// <summary>
    /// O nível de um código da árvore do IPCA pelo número de dígitos: 2 subgrupo, 4 item,
    /// 7 subitem; null para qualquer outro texto.
    /// </summary>
    public static string? NivelDoCodigoIpca(string? codigo)
    {
        if (string.IsNullOrEmpty(codigo) || !codigo.All(char.IsAsciiDigit)) return null;
        return codigo.Length switch { 2 => "subgrupo", 4 => "item", 7 => "subitem", _ => null };
    }

    /// <summary>O grupo do código, pelo primeiro dígito (1 a 9); null quando não há.</summary>
    public static string? GrupoDoCodigoIpca(string? codigo) =>
        codigo is { Length: > 0 } && codigo[0] is >= '1' and <= '9' ? GruposDoIpca[codigo[0] - '1'] : null;

    /// <summary>
    /// O pai do código na árvore: o subgrupo pende do número do grupo, o item do subgrupo, o
    /// subitem do item; null quando o código não tem nível.
    /// </summary>
    public static string? PaiDoCodigoIpca(string? codigo) => NivelDoCodigoIpca(codigo) switch
    {
        "subgrupo" => codigo![..1],
        "item" => codigo![..2],
        "subitem" => codigo![..4],
        _ => null,
    };

    /// <summary>O número (1 a 9) do grupo pela sua chave; null quando não é chave de grupo.</summary>
    public static string? NumeroDoGrupoIpca(string? grupoOuCodigo) =>
        Array.IndexOf(GruposDoIpca, grupoOuCodigo) is var i and >= 0 ? (i + 1).ToString() : null;
}
