using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>O «hoje» de uma tela: a data que ela recebeu, ou a do relógio do programa.</summary>
public static class HojeDaTela
{
    /// <summary>
    /// A data <c>yyyy-MM-dd</c> que a tela recebeu; sem ela, ou ilegível, o dia do relógio do
    /// programa (<see cref="PerfilDoProcesso.Relogio"/>).
    /// </summary>
    public static DateTime De(string? hojeIso) =>
        hojeIso is { Length: >= 10 }
        && DateTime.TryParseExact(hojeIso[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dia)
            ? dia
            : PerfilDoProcesso.Relogio().Agora.Date;

    /// <summary>
    /// O ano-calendário da declaração que se entrega a seguir: até maio, a do ano anterior (o
    /// prazo de entrega corre de março ao fim de maio); de junho em diante, a do ano corrente.
    /// </summary>
    public static int AnoDaProximaDeclaracao(DateTime hoje) => hoje.Month <= 5 ? hoje.Year - 1 : hoje.Year;
}
