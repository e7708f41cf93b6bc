namespace BRABELIX.App.Services;

/// <summary>Pede à nuvem que passe a cotar os códigos dados (com a origem de cada um); devolve a resposta dela.</summary>
public interface IPedidoDeCotacao
{
    Task<string> PedirAsync(IReadOnlyCollection<(string Codigo, string Origem)> itens, CancellationToken ct = default);
}
