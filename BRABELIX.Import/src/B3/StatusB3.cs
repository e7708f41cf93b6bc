namespace BRABELIX.Import.B3;

/// <summary>Status de uma linha do extrato B3.</summary>
public enum StatusB3
{
    /// <summary>
    /// Besides Importavel and Duplicata, Ignorado is a third possible status.
    /// </summary>
    Importavel,
    Duplicata,
    Ignorado
}
