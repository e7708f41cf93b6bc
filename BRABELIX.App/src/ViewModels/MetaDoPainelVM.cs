using System.Globalization;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Meta da tela inicial, já formatada para a faixa e o texto.
/// </summary>
public sealed record MetaDoPainelVM(MetaNoPainel M)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public string Nome => M.Nome;

    /// <summary>
    /// The progress bar takes a double; the text keeps the decimal so "0" rounds it pt-BR style,
    /// e.g. 37.6 shows as "38%".
    /// </summary>
    public double Percentual => (double)M.Percentual;
    public string PercentualFmt => M.Percentual.ToString("0", Br) + "%";
    public string DetalheFmt => M.Posto.ToString("C2", Br) + " de " + M.Alvo.ToString("C2", Br);
}
