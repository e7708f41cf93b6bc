namespace BRABELIX.App.Services;

/// <summary>Os avisos de provento que o robô da nuvem colheu.</summary>
public interface IAvisosDeProventoFonte
{
    Task<IReadOnlyList<AvisoDeProventoDto>> ObterAsync(CancellationToken ct = default);
}
