namespace BRABELIX.App.Services;

/// <summary>Onde o catálogo de ativos (por nome de catálogo) é buscado: a nuvem.</summary>
public interface ICatalogoFonte
{
    Task<CatalogoBlocoDto> ObterAsync(string catalogo, CancellationToken ct = default);
}
