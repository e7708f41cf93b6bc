namespace BRABELIX.App.Services;

/// <summary>Onde o catálogo de fundos é buscado: a nuvem.</summary>
public interface ICatalogoFundosFonte
{
    Task<CatalogoFundosBlocoDto> ObterFundosAsync(CancellationToken ct = default);
}
