namespace BRABELIX.App.Services;

/// <summary>As cotas dos fundos de um dia, da nuvem.</summary>
public interface ICotaFundoFonte
{
    Task<BlocoCotasFundo> ObterAsync(string dataIso, CancellationToken ct = default);
}
