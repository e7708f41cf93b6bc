using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using System.Globalization;

namespace BRABELIX.App.ViewModels;

/// <summary>Um lançamento do resultado da busca, como a tela o mostra — valor sempre em reais, no padrão da
/// declaração (DEC-051; docs/camada-de-tela.md)</summary>
public sealed record LancamentoAchadoVM(AchadoLancamento A)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public string DataFmt => DataDoDominio.ParaTela(A.Data);
    public string Conta => A.Conta;

    /// <summary>a histórica, com a categoria ao lado quando ela foi decidida (só entra o que existe)</summary>
    public string Descricao => string.IsNullOrWhiteSpace(A.Categoria) ? A.Descricao : A.Descricao + " · " + A.Categoria;

    /// <summary>
    /// Always two decimals in pt-BR form, e.g. -1250 becomes "-1.250,00", whatever the machine's
    /// culture is.
    /// </summary>
    public string ValorFmt => A.Valor.ToString("N2", Br);
}
