using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Linha da tabela de parcelas de um bem.</summary>
public sealed record ParcelaVmLinha(
    long Id, int Numero, string Vencimento, string ValorFmt, bool Paga, bool EhExtra = false)
{
    /// <summary>
    /// Only an extra instalment that is still unpaid can be removed; ordinary and paid rows never
    /// offer removal.
    /// </summary>
    public bool PodeRemover => EhExtra && !Paga;
    public bool Ordinaria { get; init; } = false;
    // Pagar com outro valor: so parcela ordinaria, ainda nao paga e sem tela aberta.
    public bool PodePagarComOutroValor => Ordinaria && !Paga && Tela == null;
    // Tela do pagamento com outro valor, quando a parcela esta sendo paga assim.
    public BensViewModel? Tela { get; init; } = null;
    /// <summary>
    /// True exactly while an alternate-amount payment screen is attached, which also hides
    /// PodePagarComOutroValor.
    /// </summary>
    public bool EmOutroValor => Tela != null;
    public string VencimentoFmt => DataDoDominio.ParaTela(Vencimento);
    public string PagaFmt => Paga ? "sim" : "—";
    // Parcela que pede o comprovante do valor lancado.
    public bool PedeComprovante { get; init; } = false;
    public bool TemComprovante { get; init; } = false;
    /// <summary>
    /// Offered only while a receipt is required and none is attached; after attaching, the row
    /// shows "comprovante anexado".
    /// </summary>
    public bool PodeAnexarComprovante => PedeComprovante && !TemComprovante;
    public string ComprovanteFmt => PedeComprovante
        ? (TemComprovante ? "comprovante anexado" : "sem comprovante")
        : "";
}
