namespace BRABELIX.Motores;

/// <summary>
/// Estado do demonstrativo frente ao que tabelas e documentos já informaram.
/// </summary>
public enum SituacaoDaConferencia
{
    /// <summary>
    /// Não há retenção a conferir.
    /// </summary>
    SemRetencao,

    /// <summary>
    /// O IRRF bate com o DARF.
    /// </summary>
    Confere,

    /// <summary>
    /// O IRRF difere do DARF.
    /// </summary>
    Difere,

    /// <summary>
    /// Há valores, mas recolhidos em outras datas.
    /// </summary>
    AportesEmOutrasDatas,

    /// <summary>
    /// Retenção antes de trinta dias.
    /// </summary>
    RetencaoAntesDeTrintaDias,

    /// <summary>
    /// Retenção sem rendimento correspondente.
    /// </summary>
    RetencaoSemRendimento
}
