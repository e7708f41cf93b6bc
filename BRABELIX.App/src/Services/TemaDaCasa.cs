using Avalonia;
using Avalonia.Styling;

namespace BRABELIX.App.Services;

/// <summary>
/// O tema da casa: seguir o do sistema, claro ou escuro — a escolha gravada nas preferências
/// e aplicada ao programa inteiro — e o ritmo das animações que as telas usam.
/// </summary>
public static class TemaDaCasa
{
    /// <summary>As escolhas, na ordem em que a tela as oferece.</summary>
    public static IReadOnlyList<string> Escolhas { get; } = new[] { "sistema", "claro", "escuro" };

    /// <summary>
    /// O programa roda na interface de verdade (e não num teste sem despachante): os comandos de
    /// um clique só se destravam na passada seguinte da interface.
    /// </summary>
    public static bool NaMesaReal { get; set; }

    /// <summary>As transições e o pulso dos números estão ligados.</summary>
    public static bool AnimacoesLigadas { get; set; } = true;

    /// <summary>A duração do fade cruzado da troca de tela.</summary>
    public static TimeSpan DuracaoDaTrocaDeTela { get; } = TimeSpan.FromMilliseconds(150);

    /// <summary>A duração do pulso de um número que muda.</summary>
    public static TimeSpan DuracaoDoNumero { get; } = TimeSpan.FromMilliseconds(300);

    /// <summary>A escolha gravada, lida com tolerância: o que não é escolha conhecida vale «sistema».</summary>
    public static string Normalizar(string? tema)
    {
        var t = (tema ?? "").Trim().ToLowerInvariant();
        return Escolhas.Contains(t) ? t : "sistema";
    }

    /// <summary>O nome da escolha para a pessoa.</summary>
    public static string Rotulo(string tema) => Normalizar(tema) switch
    {
        "claro" => "Claro",
        "escuro" => "Escuro",
        _ => "Seguir o Windows",
    };

    /// <summary>Aplica a escolha ao programa; sem programa de interface no ar, não faz nada.</summary>
    public static void Aplicar(string tema)
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = Normalizar(tema) switch
        {
            "claro" => ThemeVariant.Light,
            "escuro" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}
