namespace BRABELIX.Import.Nota;

/// <summary>
/// Desfecho de um negócio. <c>Importavel</c> grava;
/// <c>Duplicata</c> é a repetição de uma nota já importada;
/// <c>NotaNaoFecha</c> é a trava antes da gravação.
/// </summary>
public enum StatusNegocio { Importavel, Duplicata, NotaNaoFecha }
