namespace BRABELIX.Data.Domain;

/// <summary>
/// Contrato a termo (tabela termo_contrato, M162): o lado, a quantidade, o preço a termo, as datas
/// de contratação e de liquidação e o preço à vista da liquidação. OperacaoId é a compra ou a venda
/// que a liquidação gravou em Operações.
/// </summary>
public sealed record TermoContrato(
    long Id,
    long AtivoId,
    long? ContaId,
    string Lado,
    decimal Quantidade,
    decimal PrecoTermo,
    string DataContratacao,
    string DataLiquidacao,
    decimal? PrecoVista,
    decimal Custos,
    decimal Irrf,
    bool Conjugada,
    long? OperacaoId,
    long? OrigemId,
    string CriadoEm)
{
    public const string Comprador = "comprador";
    public const string VendedorCoberto = "vendedor_coberto";
    public const string VendedorDescoberto = "vendedor_descoberto";

    public static readonly IReadOnlyList<string> Lados = new[] { Comprador, VendedorCoberto, VendedorDescoberto };

    public static string NomeDoLado(string lado) => lado switch
    {
        Comprador => "Comprador",
        VendedorCoberto => "Vendedor com as ações",
        VendedorDescoberto => "Vendedor sem as ações",
        _ => lado,
    };

    /// <summary>
    /// O comprador sem preço à vista recebe as ações na liquidação: ela grava uma compra.
    /// A operação conjugada é renda fixa e não grava nada.
    /// </summary>
    public bool GeraCompra => !Conjugada && Lado == Comprador && PrecoVista is null;

    /// <summary>O vendedor com as ações entrega-as na liquidação: ela grava uma venda.</summary>
    public bool GeraVenda => !Conjugada && Lado == VendedorCoberto;

    /// <summary>Contrato novo, sem banco.</summary>
    public static TermoContrato Novo(long ativoId, long? contaId, string lado, decimal quantidade,
        decimal precoTermo, string dataContratacao, string dataLiquidacao, decimal? precoVista,
        decimal custos, decimal irrf, bool conjugada) =>
        new(0, ativoId, contaId, lado, quantidade, precoTermo, dataContratacao, dataLiquidacao,
            precoVista, custos, irrf, conjugada, null, null, "");
}
