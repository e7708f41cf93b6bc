using System.Globalization;

using BRABELIX.App.Services;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

// Um resultado do tomador na lista. A frase integral mora na VM; a tela pode mostrar só a forma curta (`FraseCurta`).
public sealed record ResultadoDoTomadorVM(ResultadoDoTomador R)
{
    static readonly CultureInfo Br = new("pt-BR");
    public string DataFmt => R.Data.Length < 10 ? R.Data : $"{R.Data[8..10]}/{R.Data[5..7]}/{R.Data[..4]}";
    public string ModalidadeFmt => R.DayTrade ? "day trade" : "operação comum";
    public string ValorFmt => R.Resultado.ToString("N2", Br);
    /// <summary>
    /// The stored sentence has no final period; it is added here so the short form is cut from the
    /// complete sentence.
    /// </summary>
    public string Frase => $"{R.Frase}.";
    /// <summary>
    /// Derived from Frase with its period, not from R.Frase.
    /// </summary>
    public string FraseCurta => FraseSemNorma.Curta(Frase);
    public string NomeAcessivel => $"{DataFmt}, {R.Ticker}, {ModalidadeFmt}, resultado {ValorFmt}";
}
