namespace BRABELIX.App.Services;

/// <summary>
/// O veredito de uma guarda de segurança: uma recusa (<see cref="Recusa"/>), um aviso com a sua mensagem, ou livre
/// (Recusa falsa e Mensagem nula).
/// </summary>
public sealed record VereditoDeGuarda(bool Recusa, string? Mensagem)
{
    /// <summary>
    /// Free means neither refusing nor warning: any message, even without a refusal, is a warning.
    /// </summary>
    public bool Livre => !Recusa && Mensagem == null;
}
