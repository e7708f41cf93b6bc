namespace BRABELIX.App.Services;

/// <summary>O retrato de cotações de um dia (moedas e ativos) que a nuvem guarda.</summary>
public interface ISnapshotFonte
{
    Task<SnapshotResposta> ObterAsync(string dataIso, CancellationToken ct = default);
}
