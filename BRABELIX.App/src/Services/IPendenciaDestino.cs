namespace BRABELIX.App.Services;

/// <summary>Para onde vai o código que o catálogo ainda não tem, para a nuvem passar a conhecê-lo.</summary>
public interface IPendenciaDestino
{
    Task EnviarAsync(string catalogo, string codigo, CancellationToken ct = default);
}
