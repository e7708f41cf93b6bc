using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

/// <summary>Um bem da tabela oficial como a tela o mostra (DEC-051): a descrição que a Receita Federal reconhece
/// e os valores dos dois anos, do jeito da Declaração — os reais em BR, ponto de milhar e duas casas</summary>
public sealed class BemPorCodigoLinhaVM
{
    private static readonly CultureInfo Br = new("pt-BR");
    private readonly string _pessoaNome;

    /// <summary>o país do bem como se escreve (<see cref="Vocabulario.Paises"/>); sem rótulo, o código</summary>
    public string LocalizacaoFmt => Vocabulario.Paises.Rotulo(Item.Pais) ?? Item.Pais;

    public string LocalizacaoTxt => "Localização: " + LocalizacaoFmt;

    public BemPorCodigoLinhaVM(BemPorCodigo item, string pessoaNome, decimal? anterior, decimal? atual)
    {
        Item = item;
        _pessoaNome = pessoaNome;
        // The values arrive already chosen per year; null means that year was not declared and
        // shows as "não informada" rather than 0,00. "N2" with pt-BR gives dots for thousands and
        // a comma for cents, e.g. 184303.5 becomes "184.303,50".
        AnteriorFmt = anterior?.ToString("N2", Br) ?? "não informada";
        AtualFmt = atual?.ToString("N2", Br) ?? "não informada";
    }

    public BemPorCodigo Item { get; }

    /// <summary>o Id do bem na base</summary>
    public long Id => Item.Id;

    public string Discriminacao => Item.Discriminacao;
    public string CodigoFmt => Item.GrupoCodigo + " – " + CodigoDeBensDaAjuda.Nome(Item.GrupoCodigo);
    /// <summary>
    /// An empty or null name means no person is linked, and the row asks the user to link one; this
    /// reads the name, while SemPessoa reads PessoaId.
    /// </summary>
    public string DeQuemE => string.IsNullOrEmpty(_pessoaNome) ? "sem pessoa — vincule" : "de " + _pessoaNome;
    public bool SemPessoa => Item.PessoaId == null;
    public string AnteriorFmt { get; }
    public string AtualFmt { get; }

    /// <summary>
    /// The whole row in one sentence for the screen reader, so each cell need not be read on its
    /// own.
    /// </summary>
    public string NomeAcessivel => $"{Discriminacao} · código {CodigoFmt} · {DeQuemE} · {AnteriorFmt} e {AtualFmt}";
}
