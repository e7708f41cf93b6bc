using System.Collections.Generic;
using System.Globalization;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;

namespace BRABELIX.App.Services;

/// <summary>
/// Uma linha de uma ficha da DIRPF, como a Receita a vê: a descrição do
/// código, o valor declarado, a observação que consolida as origens e o
/// valor do ano-calendário anterior quando há.
/// </summary>
/// <remarks>
/// <c>ValorEhDinheiro</c> distingue o zero verdadeiro do sentinela que esta
/// linha usa onde não há dinheiro para exibir. Onde não for dinheiro,
/// <c>ValorFmt</c> mostra <c>—</c>.
/// </remarks>
public sealed record LinhaFicha(string Descricao, decimal Valor, string? Detalhe = null,
    decimal? ValorAnterior = null, bool ValorEhDinheiro = true)
{
    /// <summary>O valor no formato pt-BR.</summary>
    public string ValorFmt => ValorEhDinheiro
        ? Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))
        : "—";

    /// <summary>O do ano-calendário anterior; vazio quando não há.</summary>
    public string ValorAnteriorFmt => ValorAnterior?.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))
                                      ?? "";

    /// <summary>Se a linha tem observação.</summary>
    public bool TemDetalhe => !string.IsNullOrWhiteSpace(Detalhe);

    /// <summary>
    /// As cifras da linha, por chave; nula na linha que não as traz.
    /// </summary>
    public IReadOnlyDictionary<string, decimal>? Campos { get; init; }

    /// <summary>
    /// A pessoa cuja linha é esta.
    /// </summary>
    public long? PessoaId { get; init; }

    /// <summary>
    /// O mês da linha, quando há.
    /// </summary>
    public int? Mes { get; init; }

    /// <summary>
    /// A quebra da linha por mercado; vazia quando não há.
    /// </summary>
    public IReadOnlyList<ResultadoPorMercado> Mercados { get; init; } = System.Array.Empty<ResultadoPorMercado>();
}
