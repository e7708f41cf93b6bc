using BRABELIX.Data;

namespace BRABELIX.App.Services;

/// <summary>Um plano de previdência, com o rótulo mostrado na tela.</summary>
public sealed record PlanoDePrevidencia(long Id, string Nome, string Tipo)
{
    /// <summary>
    /// Uppercases only the type, using the invariant culture so the label does not depend on the
    /// machine's locale.
    /// </summary>
    public string Rotulo => $"{Nome} ({Tipo.ToUpperInvariant()})";
}
