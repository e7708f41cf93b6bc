/*
 * Records carry an account row and an institution's accounts, investments and foreign papers,
 * whose values in reais are summed into a pt-BR formatted total.
 */
using System.Globalization;

namespace BRABELIX.App.Services;

public sealed record LinhaDeContaDaArvore(
    long Id,
    string Nome,
    string Tipo,
    long? PessoaId,
    string Moeda,
    long Oculta,
    long Ativa,
    string? ArquivadaEm,
    string? EncerradaEm,
    string? Instituicao);

public sealed record InstituicaoNaArvore(
    string Nome,
    IReadOnlyList<ContaNaArvore> Contas,
    IReadOnlyList<AplicacaoNaArvore> Aplicacoes,
    decimal TotalDasOcultas = 0,
    int Ocultas = 0,
    IReadOnlyList<PapelDoExteriorNaArvore>? PapeisDoExterior = null)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public decimal TotalDasAplicacoes => Aplicacoes.Sum(a => a.ValorBrl);

    /// <summary>
    /// A null list becomes empty, so the paper sum and count below work without null checks.
    /// </summary>
    public IReadOnlyList<PapelDoExteriorNaArvore> Papeis =>
        PapeisDoExterior ?? Array.Empty<PapelDoExteriorNaArvore>();

    public decimal TotalDosPapeis => Papeis.Sum(p => p.ValorBrl ?? 0m);

    public int PapeisSemValor => Papeis.Count(p => p.ValorBrl is null);

    /// <summary>
    /// Closed accounts are left out, and an open account with no balance adds zero and is counted
    /// in ForaDoTotal instead.
    /// </summary>
    public decimal TotalBrl => TotalDasOcultas + TotalDasAplicacoes + TotalDosPapeis
                               + Contas.Where(c => !c.Encerrada).Sum(c => c.SaldoBrl ?? 0m);

    public int ForaDoTotal => Contas.Count(c => !c.Encerrada && c.SaldoBrl is null);

    /// <summary>
    /// For example, a total of 1234.5 with ForaDoTotal 2 and Ocultas 1 gives "R$ 1.234,50 · fora: 2
    /// sem cotação · inclui 1 oculta".
    /// </summary>
    public string TotalFmt =>
        "R$ " + TotalBrl.ToString("N2", Br)
        + (ForaDoTotal > 0 ? $" · fora: {ForaDoTotal} sem cotação" : "")
        + (Ocultas > 0 ? $" · inclui {Ocultas} {(Ocultas == 1 ? "oculta" : "ocultas")}" : "");

    public string AplicacoesFmt => "R$ " + TotalDasAplicacoes.ToString("N2", Br);
}
