namespace BRABELIX.App.Services;

/// <summary>De onde vêm os valores dos proventos anunciados.</summary>
public interface IValoresDeProventoFonte
{
    Task<IReadOnlyList<ValorDeProventoDto>> ObterAsync(CancellationToken ct = default);
}
