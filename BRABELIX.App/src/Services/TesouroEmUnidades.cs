// Quantas COTAS do próprio Tesouro o patrimônio do utilizador comprou — e quanto valem hoje.

using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>
/// A unit price found for a requested date; DataUsada is the publication day actually read, which
/// can be earlier than DataPedida.
/// </summary>
public sealed record PuEncontrado(decimal Pu, string DataUsada, string DataPedida,
    string Fonte, string Provedor)
{
    public bool Recuou => DataUsada != DataPedida;
}

/// Resultado da carga do Tesouro dada uma data: quantos PUs entraram e se a leitura
/// recuou dias sem PU para usar o último disponível.
public sealed record LeituraDeTesouro(string DataPedida, string? DataUsada, bool Excedeu,
    int Teto, int Novas, int Revisadas, int JaEstavam, int Titulos, string? Erro)
{
    /// <summary>
    /// A null DataUsada means nothing was read, so it never counts as a step back.
    /// </summary>
    public bool Recuou => DataUsada is not null && DataUsada != DataPedida;

    /// <summary>
    /// An error message replaces the whole summary, counts included.
    /// </summary>
    public string Voz => Erro is not null ? Erro
        : (DataUsada is null
            ? $"PUs do Tesouro de {DataDoDominio.ParaTela(DataPedida)}"
            : Recuou
                ? $"PUs do Tesouro de {DataDoDominio.ParaTela(DataUsada)} " +
                  $"(pedido {DataDoDominio.ParaTela(DataPedida)}: o Tesouro não publicou naquele dia, " +
                  "usado o último PU anterior)"
                : $"PUs do Tesouro de {DataDoDominio.ParaTela(DataUsada)}")
          + $": {Plural.De(Titulos, "título", "títulos")} · {Plural.De(Novas, "novo", "novos")}, " +
            $"{Plural.De(Revisadas, "revisado", "revisados")}, {JaEstavam} já estava(m).";
}

public sealed record LoteEmUnidades(
    string DataAporte,
    decimal Valor,
    decimal PuCompra,
    string DataPuUsada,  // pode recuar dias se a data da compra não tem PU
    decimal Unidades);

public sealed record PosicaoEmUnidades(
    IReadOnlyList<LoteEmUnidades> Lotes,
    decimal Unidades,
    PuEncontrado? PuVendaNaData,
    string? Falta)
{
    /// <summary>
    /// Without a sale price the value is zero, not unknown; with one, 12.5 units at 101.234 give
    /// 1265.425, rounded away from zero to 1265.43.
    /// </summary>
    public decimal ValorDeMercado => PuVendaNaData is null
        ? 0m
        : decimal.Round(Unidades * PuVendaNaData.Pu, 2, MidpointRounding.AwayFromZero);
}
