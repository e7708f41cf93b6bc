namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha da visão do ano.</summary>
public sealed record MesDoAno(
    int Numero,
    string Nome,
    int Quantos,
    string SaldoFimFmt,
    bool SaldoNegativo,
    bool TemVencido)
{
    /// <summary>
    /// A month with zero entries reports nothing; negative counts also read as empty.
    /// </summary>
    public bool TemAlgo => Quantos > 0;
}
