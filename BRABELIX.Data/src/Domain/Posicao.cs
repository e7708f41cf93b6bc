namespace BRABELIX.Data.Domain;

/// <summary>
/// Posição agregada de um ativo em um determinado momento, calculada a partir das
/// <see cref="Operacao"/>. Não é uma entidade persistida.
/// </summary>
/// <param name="AtivoId">Instrumento.</param>
/// <param name="Quantidade">Quantidade corrente.</param>
/// <param name="PrecoMedio">Preço médio de compra. <c>0</c> para posição zerada.</param>
/// <param name="CustoTotal">Custo total da posição.</param>
public sealed record Posicao(
    long AtivoId,
    decimal Quantidade,
    decimal PrecoMedio,
    decimal CustoTotal);
