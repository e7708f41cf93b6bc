using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>Uma dívida no espelho da declaração: o saldo devedor na data.</summary>
/// <param name="ContratoId">O id do contrato que a origina; 0 quando não há.</param>
/// <param name="BemId">O bem ligado à dívida, quando há.</param>
public sealed record DividaNaArvore(
    string Descricao, long? PessoaId, decimal SaldoDevedorBrl,
    bool PelasParcelas = false,
    long ContratoId = 0,
    long? BemId = null,
    bool DoSocio = false)
{
    public string Dica => DoSocio
        ? "O empréstimo do sócio à empresa, pelos lançamentos (o emprestado menos o devolvido): para a empresa é dívida com o sócio; para o sócio, crédito a receber. O dinheiro está nas contas da empresa e conta uma vez só."
        : !PelasParcelas
            ? "Saldo devedor na data, com o sinal da dívida — o mesmo número do Início. A baixa de cada parcela o reduz."
            : "Soma das parcelas em aberto, com juros: o contrato não tem taxa legível e o saldo devedor não pode ser calculado. Informe a taxa em Investimentos › Financiamento.";

    public string RotuloComSaldo => $"{Descricao} — {ValorNaArvore}";

    /// <summary>
    /// The balance is negated so a debt shows with the sign of a debt: a balance owed of 1500 shows
    /// "-1.500,00". A negative balance would show as positive.
    /// </summary>
    public string ValorNaArvore =>
        (-SaldoDevedorBrl).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
}
