namespace BRABELIX.App.Services;

/// <summary>Os rótulos que a nuvem dá aos ativos.</summary>
public interface IRotulosFonte
{
    Task<BlocoDeRotulosDto> ObterAsync(CancellationToken ct = default);
}
