namespace BRABELIX.Import.B3;

/// <summary>Uma linha do extrato e o que o leitor fez dela — a que entra e a que não, e por quê.</summary>
/// <param name="Incluir">Se a linha vai virar dado.</param>
/// <param name="Motivo">Legível na tela — «já está lançado», «a corretora não é conta de investimento do sistema», etc.</param>
public sealed class ItemB3
{
    /// <summary>
    /// Linha is fixed on creation; Status, Incluir and Motivo can change after the line is read.
    /// </summary>
    public required LinhaB3 Linha { get; init; }
    public required StatusB3 Status { get; set; }
    public bool Incluir { get; set; }
    public string Motivo { get; set; } = "";
}
