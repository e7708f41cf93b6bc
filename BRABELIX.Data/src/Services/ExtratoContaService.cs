/*
 * Result records for account statements and balances; SemCotacao flags a balance with no BRL
 * conversion.
 */
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

public sealed record LinhaExtrato(Lancamento Lancamento, decimal SaldoAcumulado);

public sealed record SaldoDeConta(Conta Conta, decimal Saldo,
    decimal? SaldoBrl = null, decimal? Cotacao = null)
{
    public bool SemCotacao => SaldoBrl is null;
}
