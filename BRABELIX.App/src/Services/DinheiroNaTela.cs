using System;
using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>Dinheiro e números como as telas mostram: sinal de menos tipográfico e "R$" sem quebra de linha.</summary>
public static class DinheiroNaTela
{
    /// <summary>O sinal de menos que a célula alinhada usa.</summary>
    public const string Menos = "−";

    /// <summary>O espaço que a célula alinhada usa entre o "R$" e o número, para que os dois não se separem.</summary>
    public const string EspacoQueNaoQuebra = "\u00A0";

    /// <returns>"−R$ 1.242,00" e "R$ 1.242,00", com espaço que não quebra depois do "R$".</returns>
    public static string Reais(decimal v) =>
        $"{(v < 0 ? Menos : "")}R${EspacoQueNaoQuebra}{Math.Abs(v).ToString("N2", Br)}";

    /// <summary>
    /// Uses an ordinary space, so in running text the line may break between "R$" and the number.
    /// </summary>
    public static string ReaisNaFrase(decimal v) =>
        $"{(v < 0 ? Menos : "")}R$ {Math.Abs(v).ToString("N2", Br)}";

    /// <returns>"−9,92" e "9,92".</returns>
    public static string Numero(decimal v) =>
        $"{(v < 0 ? Menos : "")}{Math.Abs(v).ToString("N2", Br)}";

    /// <summary>
    /// Declared last but it is a static field initialised before any static method runs, so the
    /// members above can use it.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
}
