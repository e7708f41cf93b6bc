namespace BRABELIX.App.Services;

/// <summary>Como terminou uma tentativa de renovar a licença com o servidor.</summary>
public enum ResultadoDaRenovacao { NaoEraHora, Vigente, Renovada, CicloNaoPago, Revogada, ServidorMudo, ServidorOcupado, RespostaInvalida, CorrenteArrebentada }
