namespace BRABELIX.Data.Services;

/// <summary>
/// Fatura de cartao de credito que vence numa data da janela projetada, ja com
/// o marco do compromisso "Fatura &lt;Cartao&gt; &lt;mes/ano&gt;" resolvida: se ele ja foi lancado no fluxo (1o
/// relato fazendo o compromisso avançar) esta marcada pra nao projetar em cima,
/// senao e uma fatura que o plano precisa cobrir — entra no impacto do plano.
/// </summary>
public sealed record FaturaNoVencimento(
    long CartaoId,
    string Cartao,
    string VencimentoIso,
    decimal Valor,
    long? PagaPeloCompromissoId)
{
    /// <summary>So as que entram na projecao; as ja cobertas pelo relato ficam fora.</summary>
    public bool EntraNaProjecao => PagaPeloCompromissoId is null;
}
