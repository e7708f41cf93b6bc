namespace BRABELIX.Data.Services;

/// <summary>
/// A situação do plano da meta (<see cref="CalculoDoPlanoDaMeta"/>). As telas leem alguns valores
/// por outros nomes, que aqui são o mesmo valor.
/// </summary>
public enum SituacaoDaMeta
{
    /// <summary>Falta &lt;= 0: o progresso alcançou o alvo.</summary>
    Cumprida,
    /// <summary>Sem prazo: o ritmo é a única estimativa.</summary>
    PrazoNaoFixado,
    /// <summary>O prazo passou sem a meta, ou o ritmo não chega até o prazo.</summary>
    FalhaRealista,
    /// <summary>O ritmo chega junto do prazo.</summary>
    NoAlvo,
    /// <summary>O ritmo chega antes do prazo.</summary>
    AdiantadaNoRitmo,
    /// <summary>Prazo fixado, mas não há como medir o ritmo.</summary>
    DadosInsuficientes,

    Atingida = Cumprida,
    AlvoAtingido = Cumprida,
    AlvoAlcancado = Cumprida,
    EmDia = NoAlvo,
    Adiantada = AdiantadaNoRitmo,
    EmRisco = FalhaRealista,
}
