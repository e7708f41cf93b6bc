/*
 * Immutable records holding a portfolio summary: per-class investment figures, summary rows by
 * class and by group with count, value, percentage and items without value, plus overall totals.
 */
namespace BRABELIX.Data.Services;

public sealed record PjDaPessoa(decimal Valor, int Itens);

/// <summary>
/// Callers that omit ComPosicao get 0 for it.
/// </summary>
public sealed record InvestimentoPorClasse(string Classe, decimal Valor, int Itens, int SemValor, int ComPosicao = 0);

public sealed record LinhaDoResumoDaCarteira(
    string Grupo, string Classe, int Quantidade, decimal Valor, decimal Percentual, int SemValor);

public sealed record ResumoDaCarteira(
    IReadOnlyList<LinhaDoResumoDaCarteira> Linhas,
    IReadOnlyList<LinhaDoResumoDaCarteira> Grupos,
    decimal Total,
    decimal PatrimonioTotal,
    int SemValor)
{
    public const string GrupoRendaVariavel = "Renda variável";
    public const string GrupoRendaFixa = "Renda fixa";
    public const string GrupoPrevidenciaEFundos = "Previdência e fundos";
    public const string GrupoContas = "Contas";

    /// <summary>
    /// Only Linhas decides emptiness; Grupos and the totals are not checked.
    /// </summary>
    public bool Vazio => Linhas.Count == 0;
}
