namespace BRABELIX.App.Services;

/// <summary>A seção em que a tela da licença abre.</summary>
public enum SecaoDaLicenca { Estado, Assinar, Cancelar, Devolucao, Indicacao }
