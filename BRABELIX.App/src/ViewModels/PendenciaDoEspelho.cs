namespace BRABELIX.App.ViewModels;

/// <summary>Uma pendência com o texto a mostrar e, se houver, a rota para resolvê-la.</summary>
public sealed record PendenciaDoEspelho(string Texto, string? Rota)
{
    /// <summary>
    /// A pending item without a route is shown as text only.
    /// </summary>
    public bool TemRota => Rota != null;
}
