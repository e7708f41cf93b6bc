/*
 * Wraps a computed installment and exposes its number and amounts as display strings formatted
 * with two decimals in Brazilian Portuguese style.
 */
using System.Globalization;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

public sealed record ParcelaVM(ParcelaCalculada P)
{
    /// <summary>
    /// With "N2" this culture renders 1234.5 as "1.234,50".
    /// </summary>
    static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    public int Numero => P.Numero;
    public string JurosFmt => P.Juros.ToString("N2", Br);
    public string AmortizacaoFmt => P.Amortizacao.ToString("N2", Br);
    public string ValorFmt => P.Valor.ToString("N2", Br);
    public string SaldoDevedorFmt => P.SaldoDevedor.ToString("N2", Br);
}
