using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>O que a organização das parcelas mudou numa importação, para dizer ao titular.</summary>
/// <param name="Recolocadas">Lançamentos vindos do espelho que o GFP colocou noutra fatura
/// (na fatura em que a instituição os cobrou).</param>
/// <param name="Criadas">Parcelas que a instituição já cobra e que não haviam entrado em fatura
/// alguma, criadas na importação.</param>
/// <param name="TotalCriado">Valor dessas parcelas.</param>
/// <param name="Compras">Compras a que essas parcelas criadas pertenciam, para o titular conferir.</param>
public sealed record ParcelasOrganizadas(
    int Recolocadas, int Criadas, decimal TotalCriado, IReadOnlyList<string> Compras)
{
    public static readonly ParcelasOrganizadas Nada = new(0, 0, 0, []);

    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>A frase que vai na mensagem da importação para quem tem esse cartão — ou vazia,
    /// quando não houve nada a organizar.</summary>
    public string Frase(string nome)
    {
        var partes = new List<string>();

        // Only six purchases are named. With nine, six are listed and then "e mais 3". Created
        // instalments come before relocated entries in the sentence.
        if (Criadas > 0)
            partes.Add(
                $"{Plural.De(Criadas,
                    "parcela que falta cobrar entrou", "parcelas que faltam cobrar entraram")} nas faturas seguintes " +
                $"({Math.Abs(TotalCriado).ToString("N2", Br)}), pelas parcelas que a instituição já cobrou: "
                + string.Join(" · ", Compras.Take(6))
                + (Compras.Count > 6 ? $" e mais {Compras.Count - 6}" : ""));

        if (Recolocadas > 0)
            partes.Add(
                $"{Plural.De(Recolocadas,
                    "lançamento foi para a fatura em que a instituição o cobrou",
                    "lançamentos foram para a fatura em que a instituição os cobrou")}");

        // With both counts zero (as in Nada) the result is "" and no name is shown.
        return partes.Count == 0 ? "" : $"{nome}: " + string.Join("; ", partes);
    }
}
