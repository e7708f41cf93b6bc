using System.Text.Json.Serialization;

namespace BRABELIX.App.Services;

/// <summary>
/// O preço de fechamento de um papel negociado na B3, com o fator e, se houver, a fonte.
/// </summary>
public sealed record CotacaoB3Item(
    [property: JsonPropertyName("ticker")] string Ticker,
    [property: JsonPropertyName("fechamento")] string Fechamento,
    [property: JsonPropertyName("fator")] int Fator,
    [property: JsonPropertyName("fonte")] string? Fonte = null);
