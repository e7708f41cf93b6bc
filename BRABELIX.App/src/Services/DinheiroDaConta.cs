using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>
/// O valor de uma conta que vive em outra moeda, mostrado na moeda de origem e, quando há, com a
/// equivalência em reais guardada e a cotação usada.
/// </summary>
public static class DinheiroDaConta
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <returns>"R$ 1.242,00" para reais (ou moeda vazia); do contrário "US$ 200,00" com o código da moeda à frente.</returns>
    public static string NaMoeda(decimal valor, string? moeda)
    {
        // An empty or null currency is treated as reais, like "BRL".
        if (!string.IsNullOrEmpty(moeda) && moeda != "BRL")
            return moeda + " " + valor.ToString("N2", Br);

        return valor.ToString("C2", Br);
    }

    /// <returns>
    /// "R$ 1.242,00" quando a conta é em reais; do contrário
    /// "US$ 200,00 (≈ R$ 1.242,00 pela cotação de 6,21)" ou "US$ 200,00 (≈ R$ —, sem cotação guardada)".
    /// </returns>
    public static string ComEquivalente(decimal valor, string? moeda, decimal? emReais, decimal? cotacao)
    {
        if (string.IsNullOrEmpty(moeda) || moeda == "BRL")
            return NaMoeda(valor, moeda);

        // Missing value in reais shows a dash instead of a guessed conversion.
        if (emReais is not { } nasMoeda)
            return NaMoeda(valor, moeda) + " (≈ R$ —, sem cotação guardada)";

        var origem = NaMoeda(valor, moeda);
        var dela = nasMoeda.ToString("C2", Br);
        return cotacao is { } c
            ? $"{origem} (≈ {dela} pela cotação de {c.ToString("0.####", Br)})"
            : $"{origem} (≈ {dela})";
    }
}
