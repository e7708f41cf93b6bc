namespace BRABELIX.App.Views;

/// <summary>
/// As cores dos traços dos gráficos vêm pensadas para o fundo claro; no tema escuro, os tons
/// neutros (grade, fundo, texto apagado) trocam pelo par escuro. As cores de série ficam.
/// </summary>
public static class CoresDoTema
{
    private static readonly Dictionary<string, string> NoEscuro = new(StringComparer.OrdinalIgnoreCase)
    {
        ["#CBD5E1"] = "#394254",
        ["#EEF2F7"] = "#1E2430",
        ["#94A3B8"] = "#5B6677",
        ["#64748B"] = "#A9B3C2",
        ["#475569"] = "#CBD5E1",
    };

    public static string NoTema(string cor, bool escuro)
        => escuro && NoEscuro.TryGetValue(cor, out var troca) ? troca : cor;
}
