namespace BRABELIX.Import.Avenue;

/// <summary>O desfecho de um lançamento. <c>Duplicata</c> é a repetição da mesma transação.</summary>
public enum StatusAvenue { Importavel, Duplicata }
