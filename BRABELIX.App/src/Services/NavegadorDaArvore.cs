/*
 * Two records hold grouped account figures for a tree view and format them in Brazilian reais. A
 * type group sums the BRL balances of its listed accounts and adds a precomputed total of hidden
 * accounts. An entity gathers groups, assets, debts and credits, splits credits by whether they
 * are abroad, and formats its own total.
 */
using BRABELIX.Data;
using System.Data;
using System.Globalization;
using System.Linq;

namespace BRABELIX.App.Services;

public sealed record GrupoDeTipo(string Nome, string Icone,
    IReadOnlyList<ContaNaArvore> Contas,
    decimal TotalDasOcultas = 0m, int Ocultas = 0)
{
    /// <summary>
    /// Accounts with no BRL balance are skipped, and hidden accounts count only through
    /// TotalDasOcultas; for example, balances 100 and null plus 50 hidden give 150.
    /// </summary>
    public decimal TotalBrl => Contas.Where(c => c.SaldoBrl is not null)
                                     .Sum(c => c.SaldoBrl!.Value) + TotalDasOcultas;
    /// <summary>
    /// Only open accounts with a null BRL balance are counted, so a closed account without a quote
    /// is not reported as left out.
    /// </summary>
    public int ForaDoTotal => Contas.Count(c => !c.Encerrada && c.SaldoBrl is null);
    /// <summary>
    /// For example, a total of 1234.5 with one unquoted account and one hidden account formats as
    /// "R$ 1.234,50 · fora: 1 sem cotação · inclui 1 oculta".
    /// </summary>
    public string TotalFmt => "R$ " + TotalBrl.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))
                              + (ForaDoTotal > 0 ? $" · fora: {ForaDoTotal} sem cotação" : "")
                              + (Ocultas > 0 ? $" · inclui {Ocultas} {(Ocultas == 1 ? "oculta" : "ocultas")}" : "");
}

public sealed record EntidadeNaArvore(long? PessoaId, string Rotulo, string Icone,
    IReadOnlyList<GrupoDeTipo> Grupos,
    IReadOnlyList<BemNaArvore> Bens,
    IReadOnlyList<DividaNaArvore> Dividas,
    IReadOnlyList<AplicacaoNaArvore> Aplicacoes,
    decimal TotalBrl, int ContasForaDoTotal,
    int Escondidas = 0, IReadOnlyList<InstituicaoNaArvore>? Instituicoes = null,
    bool EhEmpresa = false, int EscondidasOcultas = 0, int EscondidasArquivadas = 0, int EscondidasEncerradas = 0,
    IReadOnlyList<PapelDoExteriorNaArvore>? PapeisDoExterior = null,
    IReadOnlyList<CreditoNaArvore>? Creditos = null)
{
    /// <summary>
    /// A null Creditos is treated as empty, and the filtered list is rebuilt on every access.
    /// </summary>
    public IReadOnlyList<CreditoNaArvore> CreditosNoBrasil
        => (Creditos ?? Array.Empty<CreditoNaArvore>()).Where(c => !c.NoExterior).ToList();
    public IReadOnlyList<CreditoNaArvore> EmprestimosNoExterior
        => (Creditos ?? Array.Empty<CreditoNaArvore>()).Where(c => c.NoExterior).ToList();
    public decimal TotalDosCreditosNoBrasil => CreditosNoBrasil.Sum(c => c.SaldoBrl);
    public decimal TotalDosEmprestimosNoExterior => EmprestimosNoExterior.Sum(c => c.SaldoBrl);
    public int TotalDeContas => Grupos.Sum(g => g.Contas.Count);
    /// <summary>
    /// TotalBrl and ContasForaDoTotal come from the caller and are not derived from Grupos here.
    /// </summary>
    public string TotalFmt => "R$ " + TotalBrl.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))
                              + (ContasForaDoTotal > 0 ? $" · fora: {ContasForaDoTotal} sem cotação" : "");
}
