namespace BRABELIX.App.Services;

/// <summary>A fase operacional da licença (V6.5 §6.3): teste, ativa, cancelada em curso, carência, expirada ou inválida.</summary>
public enum FaseLicenca { Teste, Ativa, CanceladaEmCurso, Carencia, Expirada, Invalida }
