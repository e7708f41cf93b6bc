namespace BRABELIX.App.Services;

/// <summary>
/// Um pagamento feito fora do BRABELIX: em que dia, por quanto e com qual encargo.
/// </summary>
public sealed record PagoForaDoBrabelix(
    DateOnly Dia,           // a data em que o pagamento saiu da conta
    decimal  Valor,         // só o tributo
    long?    ContaId = null, // conta da base de onde o pagamento saiu
    bool     CriarCarteira = false, // true: pede que a conta do pagamento seja criada
    decimal  Multa = 0m,
    decimal  Juros = 0m)
{
    /// <summary>O total pago — principal + multa + juros.</summary>
    public decimal Total => Valor + Multa + Juros;

    /// <summary>Tem de onde saiu — conta da base ou pedido de carteira.</summary>
    public bool TemOrigem => ContaId.HasValue || CriarCarteira;
}
