namespace BRABELIX.Import.Planilha;

/// <summary>
/// O que a tela mostra enquanto se confere — nada disso entra na base ainda.
/// </summary>
public sealed record PreviaDaPlanilha(GradeLida Grade,
    string ArquivoNome,
    string Hash,
    IReadOnlyList<LinhaDaPrevia> Linhas,
    IReadOnlyList<MesDaPrevia> Meses,
    string? JaTrazidaEm,
    string? Recusa,
    bool DespesaNegativa)
{
    /// <summary>
    /// Import is allowed only when no refusal reason is set; an already-imported file (JaTrazidaEm
    /// set) does not block it by itself here.
    /// </summary>
    public bool PodeTrazer => Recusa is null;

    /// <summary>O que vai entrar sem nenhuma categoria.</summary>
    public IReadOnlyList<LinhaDaPrevia> SemCategoria => Linhas.Where(l => l.Trazer && l.CategoriaId is null).ToList();
}
