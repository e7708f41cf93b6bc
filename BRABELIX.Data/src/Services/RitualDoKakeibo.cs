namespace BRABELIX.Data.Services;

/// <summary>O ritual do kakeibo no mês: a visão da competência e o que a pessoa informa ter e querer poupar.</summary>
public sealed record RitualDoKakeibo(
    VisaoKakeibo Visao,
    decimal? QuantoTenho,
    decimal? QuantoQueroPoupar)
{
    /// <summary>O total de consumo do mês, pela visão do kakeibo.</summary>
    public decimal QuantoGastei => Visao.TotalDeConsumo;

    /// <summary>COMO MELHORAR NO MÊS QUE VEM — a pergunta que o aplicativo deixa para a pessoa responder.</summary>
    public string ComoMelhorar => "";

    /// <summary>
    /// Fixed text, the same every month: it reads neither Visao nor the amounts the person gives,
    /// so the answer stays with them.
    /// </summary>
    public string PerguntaQueSobra => "Como posso melhorar no mês que vem? — esta o BRABELIX não responde: escreva você. O ganho do kakeibo não vem da classificação, vem de você parar e responder.";
}
