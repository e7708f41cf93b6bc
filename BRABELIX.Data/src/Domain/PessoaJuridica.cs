namespace BRABELIX.Data.Domain;

/// <summary>
/// Pessoa Jurídica (cadastro). Migration 003.008a / v207. Domínio para a carga do C# na M4 (v207) —
/// delta aditivo da PJ: tabelas <c>pj</c>, <c>pj_dado_anual</c>, <c>distribuicao_pj</c>. Máscara HTML da
/// sonda validada (cnpj-mask-probe.html) é camada de apresentação (JS na UI m6) — este domínio só carrega.
/// </summary>
public sealed record PessoaJuridica(
    long Id,
    string Nome,
    string? Cnpj,
    string Setor,
    bool Ativa,
    string CriadoEm)
{
    /// <summary>Pessoa Jurídica nova (Id 0, ativa, criadoEm vazio — a camada de dados preenche), setor default = "geral34".</summary>
    public static PessoaJuridica Nova(string nome, string setor = "geral34", string? cnpj = null)
        => new(0, nome, cnpj, setor, true, "");
}

/// <summary>
/// Dados anuais da PJ relevantes ao cálculo fiscal. Domínio para a carga do C# na M4 (v207) — espelha a
/// tabela <c>pj_dado_anual</c> em Azure/Migrations/003.008a (delta aditivo da Pessoa Jurídica).
/// </summary>
public sealed record PjDadoAnual(
    long Id,
    long PjId,
    int Ano,
    decimal IrpjCsllDevidos,
    decimal LucroContabil,
    string CriadoEm)
{
    /// <summary>Dado anual novo (Id 0, criadoEm vazio — a camada de dados preenche) da PJ no ano.</summary>
    public static PjDadoAnual Novo(long pjId, int ano, decimal irpjCsllDevidos, decimal lucroContabil)
        => new(0, pjId, ano, irpjCsllDevidos, lucroContabil, "");
}

/// <summary>
/// Distribuição de lucros/dividendos da PJ a partir de <see cref="CompetenciaAno"/>/janeiro.
/// Domínio para a carga do C# na M4 (v207) — espelha a tabela <c>distribuicao_pj</c>; pagamentos retroativos
/// pré-2026 usam o estoque legado (<see cref="EstoquePre2026"/>) alocado manualmente.
/// </summary>
public sealed record DistribuicaoPj(
    long Id,
    long PjId,
    int CompetenciaAno,
    int CompetenciaMes,
    decimal Valor,
    bool EstoquePre2026,
    decimal IrrfInformado,
    long? OrigemId,
    string CriadoEm)
{
    /// <summary>Distribuição nova (Id 0, criadoEm vazio — a camada de dados preenche) da PJ na competência, flag pré-2026 default false.</summary>
    public static DistribuicaoPj Nova(long pjId, int competenciaAno, int competenciaMes, decimal valor,
        bool estoquePre2026 = false, decimal irrfInformado = 0m, long? origemId = null)
        => new(0, pjId, competenciaAno, competenciaMes, valor, estoquePre2026, irrfInformado, origemId, "");
}
