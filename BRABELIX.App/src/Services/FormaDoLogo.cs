namespace BRABELIX.App.Services;

/// <summary>Uma forma na composição do logotipo.</summary>
/// <param name="Dados">Dados de geometria da forma.</param>
/// <param name="Cor">Cor de preenchimento.</param>
/// <param name="Matriz">Matriz local aplicada à forma, quando houver.</param>
public sealed record FormaDoLogo(
    string Dados,
    string Cor,
    double[]? Matriz = null);
