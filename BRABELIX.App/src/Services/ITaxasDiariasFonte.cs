namespace BRABELIX.App.Services;

/// <summary>As taxas diárias (CDI, SELIC) de um ano, da nuvem.</summary>
public interface ITaxasDiariasFonte
{
    Task<BlocoTaxasDiarias> ObterAsync(string ano, CancellationToken ct = default);
}
