using System.Globalization;
using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

// Bem que saiu do patrimônio (vendido ou doado), exibido com a data e o valor de saída.
public sealed record BemVendidoVM(Bem B)
{
    public long Id => B.Id;

    public string Descricao => B.Descricao;

    /// <summary>
    /// Only an exact "doado" reads as donated; any other status, null included, reads "vendido". A
    /// missing exit value prints as 0,00; pt-BR N2 turns 1234.5 into "1.234,50".
    /// </summary>
    public string Rotulo => $"{B.Descricao} — {(B.Situacao == "doado" ? "doado (a valor de mercado)" : "vendido")} " +
                            $"em {DataDoDominio.ParaTela(B.DataSaida)} por {B.ValorSaida.GetValueOrDefault().ToString("N2", Br)}";
    // O leitor de tela recebe o mesmo texto do rótulo.
    public string NomeAcessivel => Rotulo;

    private static readonly CultureInfo Br = new("pt-BR");
}
