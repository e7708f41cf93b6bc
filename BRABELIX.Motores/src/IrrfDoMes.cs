/*
 * Immutable record holding twelve decimal monthly tax amounts, with one shared instance whose
 * amounts are all zero.
 */
namespace BRABELIX.Motores;

public sealed record IrrfDoMes(
    decimal ImpostoComum, decimal ImpostoDayTrade, decimal TotalDoImpostoDevido,
    decimal IrDayTradeNoMes, decimal IrDayTradeAnteriores,
    decimal IrLei11033NoMes, decimal IrLei11033Anteriores,
    decimal UsadoDayTrade, decimal UsadoLei11033,
    decimal ImpostoAPagar, decimal SaldoDayTrade, decimal SaldoLei11033)
{
    /// <summary>
    /// Because the record is immutable, this single instance can be reused wherever every amount
    /// must start at zero.
    /// </summary>
    public static readonly IrrfDoMes Zero = new(0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m);
}
