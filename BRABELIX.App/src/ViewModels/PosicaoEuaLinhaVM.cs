using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha da superfície da posição em dólar: a aplicação + o que a posição achou.</summary>
public sealed record PosicaoEuaLinhaVM(AplicacaoExterior A, PosicaoEua P)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public string Nome => A.Nome;
    public string Ticker => P.Ticker;

    /// <summary>Texto do campo de referência — sempre com a cota e a data. Se faltou algo, diz o quê, na mesma
    /// superfície.</summary>
    public string Texto
    {
        get
        {
            // When something is missing, the text names what is missing and shows no price, rate
            // or value.
            if (P.Falta is not null)
                return P.Ticker + " · " + P.Falta;

            var preco = P.Preco;
            var ptax = P.Ptax;
            // Trims trailing zeros and then a dangling comma, so a quantity of 12.5000 shows as
            // "12,5" and 3.0000 shows as "3".
            return $"{P.Ticker} · {P.Quantidade.ToString("N4", Br).TrimEnd('0').TrimEnd(',')} × {preco.Cota.ToString("N2", Br)} {A.Moeda} " +
                   $"({DataDoDominio.ParaTela(preco.DataUsada)}{(preco.Recuou ? ", último até " + DataDoDominio.ParaTela(preco.DataPedida) : "")})" +
                   $" × PTAX venda {ptax.Cota.ToString("N4", Br)} ({DataDoDominio.ParaTela(ptax.DataUsada)}{(ptax.Recuou ? ", último até " + DataDoDominio.ParaTela(ptax.DataPedida) : "")})" +
                   $" = {P.ValorBrl.ToString("N2", Br)} — referência; o informe da corretora vence.";
        }
    }

    /// <summary>O valor, só o número, para a coluna.</summary>
    public string ValorBrlFmt => P.Falta is not null ? "—" : P.ValorBrl.ToString("N2", Br);
}
