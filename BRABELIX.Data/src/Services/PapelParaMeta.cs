namespace BRABELIX.Data.Services;

/// <summary>
/// Uma linha da superfície.
/// </summary>
public sealed record PapelParaMeta(
    string Tipo,
    long AlvoId,
    string Ticker,
    long? PessoaId,
    string? Pessoa,
    decimal Quantidade,
    decimal? ValorBrl,
    decimal? CustoBrl,
    string? DataCotacao,
    string? Falta,
    bool DaEmpresa = false)
{
    /// <summary>Chave: o tipo de alvo e o seu id.</summary>
    public string Chave => $"{Tipo}:{AlvoId}";

    /// <summary>
    /// Only the exact lowercase "b3" maps to B3; any other Tipo, including null or "B3", reads as
    /// exterior.
    /// </summary>
    public string Onde => Tipo == "b3" ? "B3" : "exterior";
}
