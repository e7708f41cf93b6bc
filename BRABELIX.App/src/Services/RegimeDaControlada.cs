namespace BRABELIX.App.Services;

/// <summary>Os regimes de tributação dos lucros de uma controlada no exterior (Lei 14.754/2023).</summary>
public static class RegimeDaControlada
{
    /// <summary>O rótulo do regime pela chave; nulo para uma chave desconhecida.</summary>
    public static string? Rotulo(string chave) =>
        Opcoes.FirstOrDefault(o => o.Item1 == chave).Item2;

    /// <summary>
    /// The keys are what gets stored; Rotulo returns the default tuple's null for an unknown key.
    /// </summary>
    public static readonly IReadOnlyList<(string, string)> Opcoes = new[]
    {
        ("art5", "lucros tributados em 31/12 de cada ano (Lei 14.754/2023, art. 5º)"),
        ("art6", "lucros tributados na disponibilização (Lei 14.754/2023, art. 6º)"),
        ("art8", "opção pela transparência fiscal: bens declarados como da pessoa física (Lei 14.754/2023, art. 8º)"),
    };
}
