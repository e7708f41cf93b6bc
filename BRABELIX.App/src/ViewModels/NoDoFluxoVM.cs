using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

// Um nó do Fluxo, com o código de cor e o texto
public sealed class NoDoFluxoVM
{
    private readonly decimal _total;
    private readonly bool _esconder;

    // Com valores escondidos, o texto do leitor de tela leva só o percentual, sem o valor.
    // Fica "Moradia: 19,6% do total".
    public NoDoFluxoVM(NoDoFluxo no, string cor, decimal total, bool esconderValores, bool aberto)
    {
        No = no; Cor = cor; _total = total; _esconder = esconderValores; Aberto = aberto;
    }

    public NoDoFluxo No { get; }
    public string Cor { get; }
    public string Nome => No.Nome;
    public bool Aberto { get; }
    /// <summary>
    /// ValorFmt is empty when values are hidden, so no screen or reader text can show the amount.
    /// </summary>
    public string ValorFmt => _esconder ? "" : No.Valor.ToString("C2", Br);
    /// <summary>
    /// A zero or negative total gives a dash instead of dividing by zero; P1 multiplies by 100, so
    /// 196 of 1000 reads "19,6%".
    /// </summary>
    public string ParteFmt => _total > 0 ? (No.Valor / _total).ToString("P1", Br) : "—";

    // Um nó que já está aberto não vira botão outra vez
    public bool Abre => No.Abre && !Aberto;
    public string NomeDoAbrir => "Ver as categorias de " + Nome;

    /// <summary>
    /// The hidden branch leaves ValorFmt out, so no stray comma is spoken.
    /// </summary>
    public string NomeAcessivel =>  _esconder ? $"{Nome}: {ParteFmt} do total" : $"{Nome}: {ValorFmt}, {ParteFmt} do total";

    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
}
