namespace BRABELIX.App.Services;

/// <summary>Que documento o código de bem pede: nenhum, o CNPJ, ou CPF ou CNPJ.</summary>
public enum DocumentoDoCodigo { Nenhum, Cnpj, CpfOuCnpj }
