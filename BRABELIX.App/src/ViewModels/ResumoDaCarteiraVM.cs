using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// TemTitulo lets a group render without its heading row while still carrying a subtotal.
/// </summary>
public sealed record GrupoDeAplicacoes(string Titulo, string SubtotalFmt, IReadOnlyList<AplicacaoLinhaVM> Itens, bool TemTitulo);

/// <summary>Uma fatia da barra de saldos por indexador do detalhe de previdência.</summary>
public sealed record SaldoPorTipoVM(string Rotulo, string SaldoFmt, string Cor);

/// <summary>
/// Uma linha do resumo, pronta para a tabela. O recuo, o peso e o nome
/// acessível que a tela precisa estão aqui, em lugar de virarem conversores
/// tratados na tela.
/// <br/><br/>
/// <c>Cor</c> vem pronta, em texto, de quem monta a linha.
/// </summary>
public sealed record LinhaDoResumoVM(LinhaDoResumoDaCarteira L, bool EhGrupo,
    string Cor)
{
    /// <summary>
    /// The pt-BR culture gives "C2" as "R$ 1.234,56" and "N2" as "20,71", with a comma for decimals
    /// and a dot between thousands.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    public string Rotulo => L.Classe;
    public bool EhClasse => !EhGrupo;

    /// <summary>
    /// Rows whose group is "Contas" count accounts, and every other group counts items; the
    /// comparison is exact and case-sensitive.
    /// </summary>
    public string QuantidadeFmt => Plural.De(L.Quantidade,
        L.Grupo == "Contas" ? "conta" : "item",
        L.Grupo == "Contas" ? "contas" : "itens");

    /// <summary>
    /// A classe entrou a 0% contra seu parâmetro (p.ex. Caixa com cap=0: valor
    /// líquido zero entra na carteira sem peso). Não é "R$ 0,00" — é sem
    /// cotação, e a tabela mostra isso em vez de um número que diz menos do que
    /// parece.
    /// </summary>
    public bool SemCotacao => L.SemValor > 0 && L.SemValor >= L.Quantidade && L.Valor == 0;

    public string ValorFmt => SemCotacao ? "sem cotação" : L.Valor.ToString("C2", Br);
    // Formato: 20,71% (não decimal "20,7059%", não PT "20,7059 %"). Em classes
    // com cap a 0%, o percentual é genuinamente 0.
    public string PercentualFmt => SemCotacao ? "" : L.Percentual.ToString("N2", Br) + "%";

    // Filhos, não os títulos: o XAML cuida do bloco de grupo, que precisa de
    // borda-superior-de-parede-em-parede e um fundo mais frio — coisa que um
    // Padding no elemento não faz.
    public Avalonia.Thickness Recuo => EhGrupo ? new(0) : new(18, 0, 0, 0);
    public Avalonia.Media.FontWeight Peso => EhGrupo ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;
    /// <summary>
    /// The percentage is left out when there is no quote, because PercentualFmt is empty then and
    /// would leave a dangling comma in the spoken name.
    /// </summary>
    public string NomeAcessivel => SemCotacao
        ? $"{Rotulo}: {QuantidadeFmt}, {ValorFmt}"
        : $"{Rotulo}: {QuantidadeFmt}, {ValorFmt}, {PercentualFmt}";
}
