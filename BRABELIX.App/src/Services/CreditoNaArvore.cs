/*
 * Describes a loan receivable for the declaration tree: its balance is formatted in Brazilian
 * style, shown in a label, and explained by a tooltip chosen from the two flags.
 */
using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>Um empréstimo a receber no espelho da declaração: o saldo a receber na data.</summary>
public sealed record CreditoNaArvore(
    long EmprestimoId, string Descricao, long? PessoaId, decimal SaldoBrl,
    bool NoExterior = false,
    bool DoSocio = false)
{
    /// <summary>
    /// The pt-BR culture is fixed, so the output does not depend on the machine, and the sign is
    /// kept, e.g. 1234.5 gives "1.234,50".
    /// </summary>
    public string ValorNaArvore => SaldoBrl.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
    public string RotuloComSaldo => $"{Descricao} — {ValorNaArvore}";

    /// <summary>
    /// DoSocio is tested first, so a partner loan gets the partner text even when NoExterior is
    /// also true.
    /// </summary>
    public string Dica => DoSocio
        ? "Empréstimo do sócio à empresa (Bens e Direitos, grupo 05 – Créditos, código 01, devedor a empresa pelo CNPJ): o emprestado menos o devolvido, pelos lançamentos. Na empresa a mesma soma é dívida com o sócio. Clique para abrir o Espelho da declaração."
        : !NoExterior
            ? "Direito a receber (Bens e Direitos, grupo 05 – Créditos): o saldo na data, a abertura menos os recebimentos registrados, o mesmo do Início. Clique para abrir Investimentos › Empréstimos concedidos."
            : "Empréstimo a devedor no exterior: é aplicação financeira no exterior (Lei 14.754/2023, art. 3º, § 1º, I), não crédito a receber do Brasil. O saldo a receber na data conta uma vez só, aqui; os juros entram em IRPF › Bens e renda no exterior. Clique para abrir Investimentos › Empréstimos concedidos.";
}
