namespace BRABELIX.App.Services;

/// <summary>Os fechamentos de um dia (da B3, ou das criptos), de uma fonte.</summary>
public interface ICotacaoB3Fonte
{
    Task<BlocoB3> ObterAsync(string dataIso, CancellationToken ct = default);
}
