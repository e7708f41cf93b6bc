namespace BRABELIX.Import.Pipeline;

/// <summary>Desfecho por item, resolvido antes da gravação.</summary>
public enum StatusItem { Importavel, PseudoSaldo, Duplicata }
