namespace BRABELIX.App.Services;

/// <summary>De onde vem o pacote assinado das tabelas fiscais.</summary>
public interface IParametrosFonte
{
    Task<EnvelopeParametros> ObterAsync(CancellationToken ct = default);
}
