using System.Globalization;

using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

// A remuneração do doador na lista: o líquido formatado e a frase, que também serve de nome acessível da linha.
public sealed record RemuneracaoDoDoadorVM(RemuneracaoDoDoador R)
{
    static readonly CultureInfo Br = new("pt-BR");
    public string LiquidoFmt => R.Liquido.ToString("N2", Br);
    public string Frase => R.Frase;
    /// <summary>
    /// The row has no separate spoken text: screen readers read exactly the visible sentence.
    /// </summary>
    public string NomeAcessivel => R.Frase;
}
