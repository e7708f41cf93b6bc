namespace BRABELIX.App.Services;

/// <summary>O resultado de "esta opção cabe aqui?" — pode, ou pode recusando com o porquê.</summary>
public sealed record Disponibilidade(bool Pode, string? Motivo)
{
    /// <summary>
    /// One shared instance for every success; it is a record, so it compares equal to any new(true,
    /// null).
    /// </summary>
    public static readonly Disponibilidade Ok = new(true, null);
    /// <summary>
    /// Motivo is the text shown to the user, so callers pass a full sentence.
    /// </summary>
    public static Disponibilidade Nao(string motivo) => new(false, motivo);
}
