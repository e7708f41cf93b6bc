/*
 * Two immutable records describing a dated position, whose list of items each carry a quantity and
 * optional price and value.
 */
namespace BRABELIX.Import.B3;

/// <summary>
/// Quantidade is required, but Preco, Valor and VencimentoIso may be null.
/// </summary>
public sealed record ItemDaPosicaoB3(
    string Secao,
    string Produto,
    string Ticker,
    string Tipo,
    string Instituicao,
    string? VencimentoIso,
    decimal Quantidade,
    decimal? Preco,
    decimal? Valor
);

public sealed record PosicaoB3(
    string DataIso,
    string? Cpf,
    IReadOnlyList<ItemDaPosicaoB3> Itens
);
