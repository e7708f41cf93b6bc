namespace BRABELIX.Data.Services;

/// <summary>RESULTADO BRUTO DE <c>LerResultadoDeFuturos</c>: a perna com o código do contrato;
/// sem <see cref="ContaId"/>, é de ENCERRAMENTO.</summary>
public sealed record ResultadoDeFuturo(
    long ContratoId, string Codigo, long? ContaId, string Data, string Natureza,
    decimal Quantidade, decimal Resultado, decimal Volume, bool DayTrade, string Linha, string Frase)
{
    /// <summary>Perna de ENCERRAMENTO (<c>conta_id IS NULL</c>).</summary>
    public const string Encerramento = "encerramento";

    /// <summary><c>natureza</c> do day trade embutido na venda.</summary>
    public const string DayTradeDoDia = "day trade";
}
